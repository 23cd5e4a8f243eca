/*
 * Settings record for allocation input; JSON writes the input format as its enum name and omits
 * the base FTE field id when it is null.
 */
using WelveLia.Domain.ProcessModeling.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Allocation;

public record AllocationSettingsDto(
    int MinProcessLevelNumber,
    [property: JsonConverter(typeof(JsonStringEnumConverter))]
    AllocationInputFormat InputFormat,
    decimal Coefficient,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? BaseFtePropertyFieldId = null)
{
    /// <summary>
    /// Shared fallback instance: minimum level 1, FTE input, coefficient 1, no base field id.
    /// </summary>
    public static readonly AllocationSettingsDto Default = new(
        MinProcessLevelNumber: 1,
        InputFormat: AllocationInputFormat.Fte,
        Coefficient: 1);
}
