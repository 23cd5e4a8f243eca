/*
 * Describes a data set that could not be found, together with the node properties that refer to
 * it.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

public sealed record MissingDataSetDto
{
    public required Guid                   DataSetId              { get; init; }
    public          string?                DataSetName            { get; init; }
    /// <summary>
    /// A stored count kept beside AffectedProperties rather than computed from it, so whoever
    /// builds the record must set both.
    /// </summary>
    public          int                    AffectedPropertiesCount { get; init; }
    public required List<AffectedPropertyInfo> AffectedProperties { get; init; }
}

public sealed record AffectedPropertyInfo
{
    public required Guid  PropertyId  { get; init; }
    public required Guid  NodeId      { get; init; }
    public          int?  IndexInList { get; init; }
}
