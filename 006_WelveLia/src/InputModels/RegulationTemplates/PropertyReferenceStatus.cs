
namespace WelveLia.InputModels.RegulationTemplates;

/// <summary>
/// Статус доступности ссылки на свойство.
/// </summary>
public sealed record PropertyReferenceStatus(
    int Id,
    PropertyReferenceAvailability Availability,
    string Name);
