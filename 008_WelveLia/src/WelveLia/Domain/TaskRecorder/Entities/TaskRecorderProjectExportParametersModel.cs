/*
 * Parameters for exporting a project: project id, level, name and export type, plus threshold,
 * heatmap, connection, excluded log and graph view settings that stay null unless given.
 */
using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class TaskRecorderProjectExportParametersModel
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// A byte, so the level is limited to 0 through 255.
    /// </summary>
    public byte Level { get; set; }
    public string? Name { get; set; }
    public string? ExportType { get; set; }
    public int? AlgorithmicThreshold { get; set; } = null;
    public bool? ApplyHeatmap { get; set; } = null;
    public bool? DisableConnections { get; set; } = null;
    public IReadOnlyCollection<Guid>? ExcludedLogIds { get; set; } = null;
    public ProcessGraphViewType? GraphViewType { get; set; } = null;
}
