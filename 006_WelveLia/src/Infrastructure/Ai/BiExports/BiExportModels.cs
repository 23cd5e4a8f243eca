/*
 * Turns a stored BI export and its computed state into a view record with snake_case state and
 * error names. Once the export is published, the record also carries ready-made SELECT queries for
 * its three tables. Unmapped enum values throw instead of producing a name.
 */
namespace WelveLia.Infrastructure.Ai.BiExports;

using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.BiExports;

public sealed record BiExportQueries(
    string EventLog,
    string Throughput,
    string Timelines
);

public sealed record BiExportView(
    string State,
    string? ErrorCode,
    DateTime? QueuedAt,
    DateTime? StartedAt,
    DateTime? CompletedAt,
    DateTime? PublishedAt,
    long? RowsCount,
    BiExportQueries? Queries
) {
    /// <summary>
    /// One shared instance with every field except State null, returned whenever no export exists.
    /// </summary>
    public static readonly BiExportView NotGenerated = new("not_generated", null,
        null, null, null, null, null, null);

    public static BiExportView From(BiExport? export, BiExportState state) {
        // A null export gives NotGenerated whatever state is passed in.
        if (export is null) return NotGenerated;

        // Queries exist only after publishing. Each table name comes from the export's Number
        // through BiExportTables, so different exports query different tables.
        var queries = export.PublishedAt is null ? null : new BiExportQueries(
            EventLog: $"SELECT * FROM {
                BiExportTables.Qualified(BiExportTables.EventLog(export.Number))
            }",
            Throughput: $"SELECT * FROM {
                BiExportTables.Qualified(BiExportTables.Throughput(export.Number))
            }",
            Timelines: $"SELECT * FROM {
                BiExportTables.Qualified(BiExportTables.Timelines(export.Number))
            }");

        return new BiExportView(
            State: StateName(state),
            ErrorCode: export.ErrorCode is { } code ? ErrorCodeName(code) : null,
            QueuedAt: export.QueuedAt,
            StartedAt: export.StartedAt,
            CompletedAt: export.CompletedAt,
            PublishedAt: export.PublishedAt,
            RowsCount: export.RowsCount,
            Queries: queries);
    }

    private static string StateName(BiExportState state) => state switch {
        BiExportState.NotGenerated => "not_generated",
        BiExportState.Queued => "queued",
        BiExportState.Generating => "generating",
        BiExportState.Ready => "ready",
        BiExportState.NeedsRefresh => "needs_refresh",
        BiExportState.Failed => "failed",
        _ => throw new ArgumentOutOfRangeException(nameof(state)
            , state, "Unknown BI export state")
    };

    /// <summary>
    /// Eight error values fold into four names. For example, both Interrupted and
    /// InterruptedByRestart become "interrupted", so the view cannot tell them apart.
    /// </summary>
    private static string ErrorCodeName(BiExportError errorCode) => errorCode switch {
        BiExportError.Failed or BiExportError.PublishFailed => "failed",
        BiExportError.Interrupted or BiExportError.InterruptedByRestart => "interrupted",
        BiExportError.TooLarge or BiExportError.EventLogTooLarge => "too_large",
        BiExportError.BiReading or BiExportError.PublishLockTimeout => "bi_reading",
        _ => throw new ArgumentOutOfRangeException(
            nameof(errorCode), errorCode, "Unknown BI export error code")
    };
}
