namespace WelveLia.Mining.Models.BiExports;

/// <summary>Constants describing the mining module's export contracts.</summary>
public static class BiExportFormat
{
    /// <summary>
    /// This is a compile-time constant, so assemblies that use it embed the value and need
    /// rebuilding after a change.
    /// </summary>
    public const int SchemaVersion = 1;
}
