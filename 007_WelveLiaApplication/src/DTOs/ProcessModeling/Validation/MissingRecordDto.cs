/*
 * Describes one record, identified by RowId, that a property refers to but that is absent from its
 * data set.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

public sealed record MissingRecordDto
{
    public required string DataSetName { get; init; }
    public required Guid   DataSetId   { get; init; }

    public          string? PropertyName { get; init; }
    public required Guid    PropertyId   { get; init; }
    public required Guid    NodeId       { get; init; }
    public          int?    IndexInList  { get; init; }

    public required string RowId { get; init; }
    /// <summary>
    /// Typed as object, so the last value seen may be of any type, or null.
    /// </summary>
    public object? LastKnownMainValue { get; init; }
}
