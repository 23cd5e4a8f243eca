using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models.Events;

public abstract class AbstractUserEvent
{
    /// <summary>
    /// Set once in UTC when the event object is constructed.
    /// </summary>
    public DateTime EventTime { get; } = DateTime.UtcNow;
    
    public EventType? EventType { get; set; }
    public string ProcessName { get; set; }
    
    public string WindowTitle { get; set; }
    public string ControlType { get; set; }
    
    public string ControlContent { get; set; }
    
    /// <summary>
    /// Screenshot Id in screenshot cache
    /// </summary>
    [NotMapped]
    public Guid? ScreenshotId { get; set; }
    
    // Summary usage, do not save to database
    [NotMapped]
    [JsonIgnore]
    public int? X { get; set; }   
    
    [NotMapped]
    [JsonIgnore]
    public int? Y { get; set; }
    
    [NotMapped]
    [JsonIgnore]
    public int? Delta { get; set; }
    
    [NotMapped]
    [JsonIgnore]
    public string XPath { get; set; }
    
    [NotMapped]
    [JsonIgnore]
    public Process Process { get; set; }
    public TaskRecorderMode RecorderMode { get; init; }

    /// <summary>
    /// Reflects every public instance property, including those of subclasses and AdditionalInfo.
    /// </summary>
    public override string ToString()
    {
        var bufferString = new System.Text.StringBuilder();
        bufferString.Append("UserEventViewModel {");
        foreach (var pi in GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                   System.Reflection.BindingFlags.Instance))
        {
            bufferString.Append($" {pi.Name} = {pi.GetValue(this)}, ");
        }

        bufferString.Append(" }");
        return bufferString.ToString();
    }

    /// <summary>
    /// Type-specific details as JSON. Subclasses build a new object on each read, so edits to it
    /// are not kept.
    /// </summary>
    public abstract JObject AdditionalInfo { get; }
}
