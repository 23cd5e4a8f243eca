/*
 * Flags that select extra content for a map export; each defaults to false.
 */
namespace WelveLia.Services.ProcessModeling.Map.Export;

public record struct MapExportOptions
{
    public bool ExportChildMap { get; init; }
    public bool ExportComments { get; init; }
    public bool ExportOssProps { get; init; }
}
