/*
 * Reports an export job's status and integer progress, keyed by the job's id.
 */
namespace WelveLia.Services.ProcessModeling.Map.Export;

public sealed record MapPmmExportStatusPayload(
    Guid JobId,
    ExportPmmJobStatus Status,
    int Progress);
