/*
 * Identifies an org unit and, optionally, a position; a null position is omitted in JSON.
 */
namespace WelveLia.ViewModels.Allocation;

public record OrgStructureRequestKeyDto(string OrgStructureId, 
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? PositionId = null);
