using Newtonsoft.Json.Linq;

namespace TaskRecorder.Shared.Models.Events;

public class TypingUserEvent : AbstractUserEvent
{
    /// <summary>
    /// No extra details; each read returns a new empty object.
    /// </summary>
    public override JObject AdditionalInfo => new();
}
