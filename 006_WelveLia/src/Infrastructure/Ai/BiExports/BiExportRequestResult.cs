/*
 * Result of an export request: what happened, plus the export's current view.
 */
namespace WelveLia.Infrastructure.Ai.BiExports;

public sealed record BiExportRequestResult(BiExportRequestOutcome Outcome, BiExportView View);
