/*
 * Holds one callout property with its value, an optional extra value and attached files.
 */
using System.Text.Json.Serialization;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;

namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record CalloutPropItemDto
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Value { get; init; }
    /// <summary>
    /// Omitted from serialized JSON when null rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AdditionalValue { get; init; }

    public List<FileEntityViewModel>? FileEntities { get; set; }
}
