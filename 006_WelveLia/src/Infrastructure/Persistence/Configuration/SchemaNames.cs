/*
 * Collects named strings used as schema names; ProcessModeling matches the schema literal in
 * PropertyTemplateSnapshotConfig. Values are used verbatim, so the lowercase ones such as
 * hangfire, ai and bi_export stay distinct from the PascalCase rest, and changing a value changes
 * the name every reader gets.
 */
namespace WelveLia.Infrastructure.Persistence.Configuration;

public static class SchemaNames
{
    public static readonly string BusinessKit = "BusinessKit";
    public static readonly string Auditing = "Auditing";
    public static readonly string Identity = "Identity";
    public static readonly string Storage = "Storage";
    public static readonly string Core = "Core";
    public static readonly string EventStore = "EventStore";
    public static readonly string Projections = "Projections";
    public static readonly string ProcessModeling = "ProcessModeling";
    public static readonly string Licensing = "Licensing";
    public static readonly string hangfire = "hangfire";
    public static readonly string ExternalStorage = "ExternalStorage";
    public static readonly string DataSets = "DataSets";
    public static readonly string Catalogs = "Catalogs";
    public static string Telemetry = "Telemetry";
    public static readonly string Ai = "ai";
    public static readonly string BiExport = "bi_export";
}
