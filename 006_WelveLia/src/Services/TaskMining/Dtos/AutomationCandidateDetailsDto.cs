/*
 * Immutable records for automation candidates: a summary row for lists, per-series rows, repeated
 * sequence variants, and a detail view that nests the series rows beside the candidate's snapshot.
 */
using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Services.TaskMining.Dtos;

public sealed record AutomationCandidateListItemDto(
    Guid Id,
    string Name,
    AutomationCandidateSourceKind SourceKind,
    int SourceLocalId,
    bool IsSourceStale,
    int AutomationPotential,
    int SeriesCount,
    int RecordsCount,
    DateTime CreatedOn,
    bool IsEditable
);

public sealed record AutomationCandidateSeriesDto(
    int Id,
    string Title,
    string Description,
    DateTime? DeadLine,
    int SeriesCount,
    int RecordsCount,
    IReadOnlyList<string> RecorderNames
);

/// <summary>
/// A string sequence paired with its repetition count.
/// </summary>
public sealed record AutomationCandidateVariant(
    IReadOnlyList<string> Sequence,
    int Repetitions
);

/// <summary>
/// Unlike the list item, carries description, source department, snapshot and full series rows
/// instead of totals.
/// </summary>
public sealed record AutomationCandidateDetailsDto(
    Guid Id,
    string Name,
    string Description,
    AutomationCandidateSourceKind SourceKind,
    int SourceLocalId,
    string SourceDepartment,
    bool IsSourceStale,
    AutomationCandidateSnapshot Snapshot,
    IReadOnlyList<AutomationCandidateSeriesDto> Series
);
