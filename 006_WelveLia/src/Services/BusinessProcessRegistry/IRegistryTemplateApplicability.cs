namespace WelveLia.Services.BusinessProcessRegistry;

/// <summary>
/// Gives the applicable template ids per element, resolved by map id and element type.
/// </summary>
public interface IRegistryTemplateApplicability
{
    // effective set for one element: its own nodeType when the user picked one,
    // else the intersection across the element's terminal types (own types minus descendant types)
    IReadOnlySet<int> ForElement(Guid mapId, string elementType);
}
