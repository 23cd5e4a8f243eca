namespace WelveLia.InputModels.RegulationTemplates;

/// <summary>
/// Создание шаблона регламента.
/// </summary>
public sealed record CreateRegulationTemplateRequest(
    string Name,
    string Content,
    string? Description = null,
    Guid? StyleFileId = null);

/// <summary>
/// Обновление шаблона регламента.
/// </summary>
public sealed record UpdateRegulationTemplateRequest(
    string Name,
    string Content,
    string? Description = null,
    Guid? StyleFileId = null);

/// <summary>
/// Краткие данные шаблона для списка.
/// </summary>
public sealed record RegulationTemplateListItem(
    Guid Id,
    string Name,
    bool HasStyleFile,
    DateTimeOffset CreatedAt);

/// <summary>
/// Вывод шаблона с проверкой ссылок на свойства.
/// </summary>
public sealed record RegulationTemplateDetailResponse(
    Guid Id,
    string Name,
    string? Description,
    string Content,
    Guid? StyleFileId,
    string? StyleFileName,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<PropertyReferenceStatus> PropertyReferences);

/// <summary>
/// Запрос экспорта регламента для карты в ветке процесса.
/// </summary>
public sealed record ExportRegulationRequest(
    Guid MapId,
    Guid BranchId);
