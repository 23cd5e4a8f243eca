/*
 * Reports a named stage's progress as counts and a derived percentage.
 */
namespace WelveLia.ViewModels.ActionHub;
public class ProgressChangeEventView
{
    public int Percent
    {
        get
        {
            // A zero total gives 0 instead of dividing by zero; otherwise the result truncates, so
            // 1 of 3 gives 33.
            if (Total == 0) return 0;
            return (int)((Completed / (double)Total) * 100);
        }
    }
    public int Completed { get; set; }
    public int Total { get; init; }
    public string StageName { get; set; }
    public bool ShowOnlyPercent { get; set; }
    public bool IsResetEvent {get; set;}
}
