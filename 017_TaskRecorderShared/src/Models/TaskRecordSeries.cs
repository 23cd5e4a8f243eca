/*
 * Observable view model for one task series. It turns the author, the deadline and the counts into
 * display strings through localized resource formats. It also flags deadlines that are near or
 * past and picks a color for them. The generated ExpandTaskCommand flips IsTaskExpand.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TaskRecorder.Shared.Properties;

namespace TaskRecorder.Shared.Models;

public partial class TaskRecordSeries : ObservableObject
{
    /// <summary>
    /// The ObservableProperty attribute generates the IsEnabled property with change notification,
    /// and here it starts as true.
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled = true;

    [ObservableProperty]
    private bool _isTaskExpand;

    public int Id { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public string AutorMail { get; set; }

    public string AuthorMailString
    {
        get
        {
            // Gives an empty string, not the resource text, when there is no author.
            if (string.IsNullOrEmpty(AutorMail))
                return "";
            return string.Format(Resources.Assignment_Autor, AutorMail);
        }
    }

    public DateTime? DeadLine { get; set; }

    public string DeadLineString
    {
        get
        {
            if (DeadLine == null)
                return "";
            return string.Format(Resources.Dead_Line, DeadLine?.ToShortDateString());
        }
    }

    /// <summary>
    /// A null DeadLine makes TotalDays null, and comparing null with 7 gives false. A past deadline
    /// gives a negative number, so it also counts. For example, a deadline three days ahead gives 3
    /// ≤ 7, which is true.
    /// </summary>
    public bool IsDeadLine => (DeadLine - DateTime.UtcNow.Date)?.TotalDays <= 7;

    public string DeadLineColor => IsDeadLine ? "#DA5752" : "#8293AB";

    public int SeriesCount { get; set; } = 0;

    public int SeriesRecordsCount { get; set; } = 0;

    /// <summary>
    /// SeriesRecordsCount fills the first placeholder and SeriesCount the second.
    /// </summary>
    public string SeriesCountString =>
        string.Format(Resources.Task_Count, SeriesRecordsCount, SeriesCount);

    #region Internal

    /// <summary>
    /// The RelayCommand attribute generates ExpandTaskCommand, which runs this method.
    /// </summary>
    [RelayCommand]
    private void ExpandTask()
    {
        IsTaskExpand = !IsTaskExpand;
    }

    public TaskRecorderUnit Recorder { get; set; }

    #endregion
}
