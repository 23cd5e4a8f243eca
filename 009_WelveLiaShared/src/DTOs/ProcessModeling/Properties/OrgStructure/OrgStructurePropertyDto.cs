namespace WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

/// <summary>An org-structure property value: the shown name, extra names, the chosen entity per data set and an optional business role.</summary>
public record OrgStructurePropertyDto(
    string MainValue,
    IEnumerable<string>? AdditionalValue,
    List<KeyValuePair<Guid, string>>? SelectedEntity,
    string? SelectedBusinessRoleId = null);
