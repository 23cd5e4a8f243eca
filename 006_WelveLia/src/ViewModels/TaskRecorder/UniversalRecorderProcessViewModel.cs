namespace WelveLia.ViewModels.TaskRecorder;

/// <summary>
/// Для аналізу записів. Алгоритм
/// </summary>
public class UniversalRecorderProcessViewModel
{
    public Guid Id { get; set; }
    //  На гуід алгоритму буде йти з ФЕ посилання
    public Guid ProcessId { get; set; }
    public string Name { get; set; }
    public int Probability { get; set; }
    public TaskRecorderShortViewModel TaskRecorder { get; set; }
    // Для дія -> Перегляд алгоритму
    public int ProcessActionsCount { get; set; }
    public int ProcessEventsCount { get; set; }
    public int DurationInSeconds { get; set; }
    public DateTime LogCreatedAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so it serializes as an empty array rather than null when no actions
    /// are added.
    /// </summary>
    public List<UniversalRecorderLogActionViewModel> ProcessActions { get; set; } = [];
}
