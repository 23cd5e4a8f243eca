namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Suggested action that the Angular client can execute.
/// </summary>
public sealed class SuggestedAction
{
    /// <summary>
    /// Display label for the action button.
    /// </summary>
    public required string Label { get; init; }

    /// <summary>
    /// Action type identifier (e.g., "AddNode", "AddEdge", "UpdateMap").
    /// </summary>
    public required string ActionType { get; init; }

    /// <summary>
    /// Action parameters as key-value pairs.
    /// </summary>
    public Dictionary<string, string>? Parameters { get; init; }
}
