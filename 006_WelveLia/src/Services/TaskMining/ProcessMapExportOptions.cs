/*
 * Carries the name, level, edge threshold and optional build choices for exporting a process map.
 */
namespace WelveLia.Services.TaskMining;

public record ProcessMapExportOptions(string Name, byte Level, double EdgeThresholdPercent,
    bool DisableConnections = false,
    ProcessMapBuildMode BuildMode = ProcessMapBuildMode.Algorithmic,
    IReadOnlyList<IReadOnlyList<string>>? SelectedVariants = null);
