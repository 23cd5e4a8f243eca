using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Models.Discovery;

/// <summary>
/// Resolved ingestion-job metadata for discovery bootstrap. Materialized via
/// <see cref="IIngestionLogService.ResolveByTagOrFileNameAsync"/> using the same
/// semantic as <c>ListDiagnosticsAsync</c> — OperatorPush / ManualUpload
/// only; other jobs filtered out so the Pipeline never inherits a
/// stale async job it didn't see in <c>list_discovery_diagnostics</c>.
/// </summary>
public sealed record IngestionJobMetadata(
    Guid JobId,
    string? SourceSystemTag,
    string? UploadedFileName,
    IngestionSource Source)
{
    /// <summary>
    /// True only for OperatorPush and ManualUpload; ChatUpload and any unlisted source yield false,
    /// even though ToDataSourceType still gives ChatUpload its own key.
    /// </summary>
    public bool MaterializedByIngestion =>
        Source is IngestionSource.OperatorPush or IngestionSource.ManualUpload;

    /// <summary>Builds the canonical data-source key, e.g. <c>push:operator</c>.</summary>
    public string ToDataSourceType() => Source switch
    {
        IngestionSource.OperatorPush => $"push:operator",
        IngestionSource.ManualUpload => "manual:file",
        IngestionSource.ChatUpload => "chat:attachment",
        _ => "unknown",
    };
}
