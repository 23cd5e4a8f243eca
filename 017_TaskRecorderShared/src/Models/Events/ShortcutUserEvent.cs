using Newtonsoft.Json.Linq;

namespace TaskRecorder.Shared.Models.Events;

public class ShortcutUserEvent : AbstractUserEvent
{
    /// <summary>
    /// No extra details; each read returns a new empty object.
    /// </summary>
    public override JObject AdditionalInfo => new();
}
