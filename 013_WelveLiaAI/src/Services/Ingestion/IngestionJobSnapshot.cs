/*
 * Builds an immutable view of a persisted ingestion job for callers to read. Status and stage
 * become enum-name strings, and progress percentages come from IngestionProgressMath. The stored
 * warnings JSON is decoded into a list, and AlreadyIngested is set when that list holds one fixed
 * duplicate-upload warning text. IsSuccess and IsTerminal compare those strings against enum
 * names.
 */
using System.Text.Json;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Immutable read-model of an <see cref="IngestionJob"/> row.
/// </summary>
public sealed record IngestionJobSnapshot(
    Guid Id,
    Guid BusinessProcessId,
    string Status,
    string Stage,
    string? FileName,
    long? BytesTotal,
    long BytesRead,
    long? RowsTotalEstimate,
    long RowsParsed,
    long EventsWritten,
    int SkippedRows,
    int? StagePercent,
    int? OverallPercent,
    string? Error,
    IReadOnlyList<string> Warnings,
    DateTime CreatedAt,
    DateTime? StartedAt,
    DateTime? CompletedAt,
    DateTime? ProgressUpdatedAt,
    Guid? DiscoveryContextId,
    bool AlreadyIngested)
{
    /// <summary>Statuses of a job that is still to run or running; other statuses are final.</summary>
    public static readonly IReadOnlySet<IngestionStatus> ActiveStatuses = new HashSet<IngestionStatus>
        { IngestionStatus.Pending, IngestionStatus.Queued, IngestionStatus.Processing, IngestionStatus.Running };

    /// <summary>True when the job reached the Done stage without failing or being cancelled.</summary>
    public bool IsSuccess => Stage == nameof(IngestionStage.Done)
        && Status is not (nameof(IngestionJobStatus.Failed) or nameof(IngestionJobStatus.Cancelled));

    /// <summary>True when the job is in a terminal status (Done/Failed/Cancelled).</summary>
    public bool IsTerminal => Status is nameof(IngestionJobStatus.Failed)
        or nameof(IngestionJobStatus.Cancelled)
        || Stage == nameof(IngestionStage.Done);

    /// <summary>
    /// Build a snapshot from the persisted entity.
    /// </summary>
    public static IngestionJobSnapshot From(IngestionJob job)
    {
        // Warnings are decoded once and reused, so the Warnings list and the AlreadyIngested flag
        // always agree.
        var warnings = ParseWarnings(job.WarningsJson);
        // Percentages are computed from the job's counters now, so a snapshot never changes after
        // the row advances.
        return new IngestionJobSnapshot(
            Id: job.Id,
            BusinessProcessId: job.BusinessProcessId,
            Status: job.Status.ToString(),
            Stage: job.Stage.ToString(),
            FileName: job.UploadedFileName,
            BytesTotal: job.BytesTotal,
            BytesRead: job.BytesRead,
            RowsTotalEstimate: job.RowsTotalEstimate,
            RowsParsed: job.RowsParsed,
            EventsWritten: job.EventsWritten,
            SkippedRows: job.SkippedRows,
            StagePercent: IngestionProgressMath.StagePercent(job),
            OverallPercent: IngestionProgressMath.OverallPercent(job),
            Error: job.Error,
            Warnings: warnings,
            CreatedAt: job.CreatedAt,
            StartedAt: job.StartedAt,
            CompletedAt: job.CompletedAt,
            ProgressUpdatedAt: job.ProgressUpdatedAt,
            DiscoveryContextId: job.DiscoveryContextId,
            AlreadyIngested: warnings.Contains(
                "Файл с таким содержимым уже был загружен ранее — повторная загрузка пропущена, события не дублированы."));
    }

    /// <summary>
    /// Never throws and never returns null, so From can build a snapshot from any row.
    /// </summary>
    private static IReadOnlyList<string> ParseWarnings(string? json)
    {
        // A null, empty or whitespace column means the job has no warnings.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
        try
        {
            // The JSON literal null deserializes to null and yields an empty list; ["a","b"]
            // yields two entries.
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (JsonException)
        {
            // Malformed JSON drops every warning instead of failing the snapshot, which also
            // leaves AlreadyIngested false.
            return Array.Empty<string>();
        }
    }
}
