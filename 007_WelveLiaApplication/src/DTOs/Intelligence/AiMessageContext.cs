namespace WelveLia.Application.DTOs.Intelligence;

/// <summary>
/// Operator context attached to an A/turn. Provides optional IDs indicating
/// what the operator is currently viewing in the WelveLia UI.
/// </summary>
public sealed record AiMessageContext
{
    /// <summary>Currently selected process ID, if any.</summary>
    public string? ProcessId { get; init; }

    /// <summary>Currently active discovery context ID, if any.</summary>
    public string? DiscoveryContextId { get; init; }

    /// <summary>Currently selected element (task/node) ID, if any.</summary>
    public string? ElementId { get; init; }

    /// <summary>Element type, e.g. "Task", "Process".</summary>
    public string? ElementType { get; init; }
}
