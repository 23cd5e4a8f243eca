using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

/// <summary>
/// Установленные мониторы — только актуальное на конец периода.
/// </summary>
public class RecordersMetrics
{
    /// <summary>
    /// RecordersModeDistribution keys are written as TaskRecorderMode member names, so renaming a
    /// member changes the keys in every export.
    /// </summary>
    public int TotalRecordersCount { get; set; }

    /// <summary>По режиму работы: Dialog/Dark (ключ — TaskRecorderMode).</summary>
    public Dictionary<TaskRecorderMode, int> RecordersModeDistribution { get; set; }

    /// <summary>По версии образа — служебное, для понимания охвата апдейтами.</summary>
    public Dictionary<string, int> RecordersVersionDistribution { get; set; }

    /// <summary>Привязаны к сотруднику.</summary>
    public int LinkedRecordersCount { get; set; }
}
