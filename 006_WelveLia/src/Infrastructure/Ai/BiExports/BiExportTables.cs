/*
 * Builds numbered BI export table names and qualifies them with the export schema.
 */
using WelveLia.Infrastructure.Persistence.Configuration;

namespace WelveLia.Infrastructure.Ai.BiExports;

public static class BiExportTables
{
    /// <summary>
    /// For number 5 this returns process_mining_data_5.
    /// </summary>
    public static string EventLog(long number) => $"process_mining_data_{number}";
    public static string Throughput(long number) => $"throughput_metrics_{number}";
    public static string Timelines(long number) => $"event_log_timelines_{number}";

    /// <summary>
    /// Joins the schema and table with a dot.
    /// </summary>
    public static string Qualified(string table) => SchemaNames.BiExport + "." + table;
}
