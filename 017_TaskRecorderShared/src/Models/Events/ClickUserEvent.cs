using System.Drawing;
using Newtonsoft.Json.Linq;

namespace TaskRecorder.Shared.Models.Events;

public class ClickUserEvent : AbstractUserEvent
{
    public string ClassName { get; set; }

    public string HelpText { get; set; }
    public string FrameworkId { get; set; }
    
    public Rectangle BoundingRectangle { get; set; }
    /// <summary>
    /// Rectangle is a struct, so an unset BoundingRectangle serializes as zeros for X, Y, Width and
    /// Height.
    /// </summary>
    public override JObject AdditionalInfo => new(
        new JProperty("ClassName", ClassName),
        new JProperty("HelpText", HelpText),
        new JProperty("FrameworkId", FrameworkId),
        new JProperty("BoundingRectangle", new JObject(
            new JProperty("X", BoundingRectangle.X),
            new JProperty("Y", BoundingRectangle.Y),
            new JProperty("Width", BoundingRectangle.Width),
            new JProperty("Height", BoundingRectangle.Height)
        ))
    );
}
