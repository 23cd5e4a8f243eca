namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Map state for a node and its children subtree.
/// </summary>
public sealed record MapChildrenState(
    bool HasChildsElements,
    bool HasChildsWithApprovementStatus);
