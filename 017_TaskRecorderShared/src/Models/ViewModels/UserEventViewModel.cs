/*
 * One recorded user event: where it happened, which control, when, the screen coordinates and the
 * recorder mode. Its ToString lists every public property by reflection.
 */
using System.Reflection;
using System.Text;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models.ViewModels;

public class UserEventViewModel
{
    public EventType? EventType { get; set; }

    public string ProcessName { get; init; }

    public string WindowTitle { get; init; }

    public string ControlType { get; init; }

    public string ControlContent { get; set; }

    public Guid? ScreenshotId { get; init; }
    
    /// <summary>
    /// Defaults to local time at construction, not UTC.
    /// </summary>
    public DateTime EventTime { get; init; } = DateTime.Now;

    /// <summary>
    /// X and Y are nullable but start at 0, not null.
    /// </summary>
    public int? X { get; set; } = 0;

    public int? Y { get; set; } = 0;

    public string AdditionalInfo { get; init; }

    public string XPath { get; init; }

    public TaskRecorderMode RecorderMode { get; init; }

    /// <summary>
    /// Prints each public instance property as "Name = value, ". A null value prints as empty, and
    /// the text ends with " }".
    /// </summary>
    public override string ToString()
    {
        var type = GetType();

        var sb = new StringBuilder();

        sb.Append("UserEventViewModel {");

        var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var prop in props)
        {
            sb.Append($" {prop.Name} = {prop.GetValue(this)}, ");
        }

        sb.Append(" }");

        return sb.ToString();
    }
}
