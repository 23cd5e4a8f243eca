namespace WelveLia.Services.ProcessModeling.Branch;

/// <summary>
/// Represents the result of a draft discard operation.
/// </summary>
public record DiscardResult
{
    /// <summary>
    /// Gets the map identifier that the draft belonged to.
    /// </summary>
    public Guid MapId { get; init; }

    /// <summary>
    /// Gets the identifier of the deleted draft branch.
    /// </summary>
    public Guid DeletedBranchId { get; init; }
}
