using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Declarative descriptor of an object type taking part in a synthetic demo scenario:
/// its type name, identifying attribute, category, and whether it identifies cases and
/// is in scope.
/// </summary>
public sealed record DemoScenarioObjectType(
    string TypeName,
    string IdAttribute,
    ObjectTypeCategory Category,
    bool IsCaseIdentifier,
    bool IsInScope);
