/*
 * One cascade allocation entry linking an org structure unit to a map with its FTE and load
 * percent; MapTitle is left out of JSON when null.
 */
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using System.Text.Json.Serialization;

namespace WelveLia.ViewModels.Allocation;

public record CascadeAllocationEntryDto(
    Guid Id,
    OrgStructurePropertyDto OrgStructureUnit,
    decimal Fte,
    decimal LoadPercent,
    Guid MapId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? MapTitle = null);
