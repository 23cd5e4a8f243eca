using Newtonsoft.Json.Linq;

namespace TaskRecorder.Shared.Models.Events;

public class WebUserEvent : AbstractUserEvent
{
    public string NodeId { get; set; }
    public string NodeClass { get; set; }
    public string FullHtml { get; set; }
    /// <summary>
    /// Only the node id and class are included; FullHtml is left out.
    /// </summary>
    public override JObject AdditionalInfo => new(
        new JProperty("NodeId", NodeId),
        new JProperty("NodeClass", NodeClass)
    );
}
