using WelveLia.Shared.Constants;

namespace WelveLia.Shared.Models;

/// <summary>What may be placed in or on a node (by level), the checks it takes, and its options.</summary>
public class NodeRule
{
    public Dictionary<int, Dictionary<string, PlacementOptions>>? PlacementRules { get; set; }
    public List<NotationRuleType>? Rules { get; set; }
    public NodeOptions? Options { get; set; }
    public bool IsExternalPlacementAllowed { get; set; }
}

public class PlacementOptions;

public class NodeOptions
{
    public EventFunction EventFunction { get; set; }
}
