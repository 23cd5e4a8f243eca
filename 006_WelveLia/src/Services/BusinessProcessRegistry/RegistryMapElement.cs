namespace WelveLia.Services.BusinessProcessRegistry;

/// <summary>
/// Классификатор реестра: карта и класс элемента одним значением. Равенство структурное.
/// </summary>
public sealed record RegistryMapElement(Guid MapId, string ElementType);
