/*
 * Positional record linking a source object to a target object by relation type, with a validity
 * start and an optional end.
 */
namespace WelveLia.AI.Models.Ocel;

public sealed record OcelObjectRelation(
    Guid BusinessProcessId,
    string SourceId,
    string TargetId,
    string SourceType,
    string TargetType,
    string RelationType,
    DateTime ValidFrom,
    DateTime? ValidTo,
    Guid? IngestionJobId = null);
