namespace WelveLia.ViewModels.TaskRecorder;

/// <summary>
/// Для аналізу записів. Дія універсального рекордера
/// </summary>
public class UniversalRecorderLogActionViewModel
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public int Duration { get; set; }
    //  Кількість усіх подій в дії
    public int EventsCount { get; set; }
    //  Чи співпадає  дія з діями в проекті - ні
    public bool IsNotMatchProjectAction { get; set; }

    /// <summary>
    /// Links back to the process. If that process also lists this action, the two objects form a
    /// reference cycle.
    /// </summary>
    public UniversalRecorderProcessViewModel UniversalRecorderProcess { get; set; }
}
