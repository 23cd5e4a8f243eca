using WelveLia.Domain.TaskMining.Enums;

namespace WelveLia.ViewModels.TaskRecorder;

/// <summary>
/// Log of a universal recorder with its markup status, total event count and number of processes
/// found.
/// </summary>
public class UniversalLogViewModel
{
    public Guid Id { get; set; }
    public LogMarkupStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public TimeSpan LogDuration { get; set; }
    public Guid TaskRecordProjectId { get; set; }
    public List<TaskRecorderShortViewModel> Recorders { get; set; }
    //  Кількість усіх подій в записі
    public int EventsCount { get; set; }
    //  Кількість усіх алгоритмів, що їх вдалось знайти в записі
    public int ProcessesFoundCount { get; set; }
}
