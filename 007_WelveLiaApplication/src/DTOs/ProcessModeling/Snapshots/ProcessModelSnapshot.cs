namespace WelveLia.Application.DTOs.ProcessModeling.Snapshots;

/// <summary>
/// Identifies the exact branch to read from.
/// </summary>
/// <param name="MapId">Logical process model identifier.</param>
/// <param name="BranchId">Editable branch identifier.</param>
/// <param name="PublishedVersionNumber">
/// Published version number. Only used by published readers;
/// ignored by editable readers.
/// </param>
public sealed record ProcessModelTarget(
    Guid MapId,
    Guid BranchId,
    int? PublishedVersionNumber = null)
{
    /// <summary>
    /// Optional node filter. When empty, all nodes are loaded.
    /// </summary>
    public IReadOnlyList<Guid> NodeIds { get; init; } =
        Array.Empty<Guid>();

    /// <summary>
    /// Optional connector filter.
    /// When empty, all connectors are loaded.
    /// </summary>
    public IReadOnlyList<Guid> ConnectorIds { get; init; } =
        Array.Empty<Guid>();
}

/// <summary>
/// A fully materialized capability-oriented view of a process model version.
/// </summary>
public sealed record ProcessModelSnapshot(
    Guid MapId,
    Guid BranchId,

    // Optimistic concurrency token
    long Revision,

    // Null for editable branches
    int? PublishedVersionNumber,

    // Query metadata
    string Title,
    string Notation,
    byte Level,

    // Read payload
    IReadOnlyList<ProcessModelNode> Nodes,
    IReadOnlyList<ProcessModelConnector> Connectors,
    IReadOnlyList<ProcessModelComment> Comments
);
