/*
 * Holds alert keys as string constants; each uses nameof, so its value is exactly the member's own
 * name, and renaming a member changes the stored key text.
 */
namespace WelveLia.Domain.TaskMining.Entities;

public static class AlertInfoKey
{
    /// <summary>
    /// Keys for ClickHouse problems: migrations not applied, missing event tables and inconsistent
    /// data.
    /// </summary>
    public const string ClickhouseMigrationNotApplied = nameof(ClickhouseMigrationNotApplied);
    public const string ClickhouseTableUserEventsNotExists = nameof(ClickhouseTableUserEventsNotExists);
    public const string ClickhouseTableActivityEventsNotExists = nameof(ClickhouseTableActivityEventsNotExists);
    public const string ClickhouseInconsistentData = nameof(ClickhouseInconsistentData);

    /// <summary>
    /// Missing monitor data has tick-mode, dark-mode and general variants.
    /// </summary>
    public const string NoDataFromMonitorsTickMode = nameof(NoDataFromMonitorsTickMode);
    public const string NoDataFromMonitorsDarkMode = nameof(NoDataFromMonitorsDarkMode);
    public const string NoDataFromMonitors = nameof(NoDataFromMonitors);

    public const string MonitoringAlertNotFound = nameof(MonitoringAlertNotFound);

    public const string ClickhouseNotAvailable = nameof(ClickhouseNotAvailable);

    /// <summary>
    /// Write-permission keys, separate from the availability key above.
    /// </summary>
    public const string NoAccesToWriteInClickhouse = nameof(NoAccesToWriteInClickhouse);
    public const string NoGrantToInsertForCurrentUser = nameof(NoGrantToInsertForCurrentUser);
}
