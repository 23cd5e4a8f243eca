using WelveLia.Services.BusinessProcessRegistry.Queries;

namespace WelveLia.Services.BusinessProcessRegistry;

/// <summary>
/// Применимость шаблонов по привязкам опубликованных шаблонов к картам: <c>null</c> — карты нет среди привязок,
/// иначе множество Id шаблонов, привязанных к классу элемента (пустое, если привязок у класса нет).
/// </summary>
public sealed class PublishedTemplateApplicability : IRegistryTemplateApplicability
{
    private readonly IReadOnlyDictionary<Guid, Dictionary<string, HashSet<int>>> _bindingsByMapId;

    public PublishedTemplateApplicability(IReadOnlyDictionary<Guid, Dictionary<string, HashSet<int>>> bindingsByMapId)
    {
        _bindingsByMapId = bindingsByMapId;
    }

    public IReadOnlySet<int> ForElement(Guid mapId, string elementType)
    {
        // Null means the map has no bindings; an empty set means the map is bound but this class
        // is not.
        if (!_bindingsByMapId.TryGetValue(mapId, out var byClass))
            return null;
        // A new empty set each call.
        return byClass.TryGetValue(elementType, out var templateIds) ? templateIds : new HashSet<int>();
    }
}
