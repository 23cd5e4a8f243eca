namespace WelveLia.Application.DTOs.DataSets;

/// <param name="SelectedEntity">
/// Выбранные сущности для поля.
/// </param>
public record OrgStructValueDto(int PropertyId, Dictionary<Guid, string> SelectedEntity);
