/*
 * Holds the state of one event catch: a function name maps to Start, Check or Stop,
 * HandleEventCatch records the latest meaningful message, and Reset clears all three properties.
 */
namespace TaskRecorder.WebMessagingHost.Services;

internal class EventCatchWatcher
{
  private const string EventNotFiredMessage = "{\"message\":\"event not fired\"}";
  private const string CompleteMessage = "{\"message\":\"complete\"}";
  private const string StartEvent = "startEventCatcher";
  private const string CheckEvent = "checkForEvent";
  private const string StopEvent = "stopEventCatcher";

  internal bool IsCatch { get; set; }

  internal bool IsWatch { get; set; }

  internal string? Message { get; set; }

  /// <summary>
  /// The status replies "event not fired" and "complete" leave Message and IsCatch unchanged; any
  /// other text replaces Message and sets IsCatch.
  /// </summary>
  internal void HandleEventCatch(string message)
  {
    // Remove "event not fired" and "complete" messages as these are not useful information
    if (message != EventNotFiredMessage && message != CompleteMessage)
    {
      Message = message;
      IsCatch = true;
    }
  }

  /// <summary>
  /// A missing function, an unknown name or invalid JSON all map to None.
  /// </summary>
  internal static EventCatchFunction GetEventCatchFunction(string jsonString)
  {
    try
    {
      var node = System.Text.Json.Nodes.JsonNode.Parse(jsonString);
      var function = node?["function"]?.GetValue<string>();

      return function switch
      {
        StartEvent => EventCatchFunction.Start,
        CheckEvent => EventCatchFunction.Check,
        StopEvent => EventCatchFunction.Stop,
        _ => EventCatchFunction.None,
      };
    }
    catch
    {
      return EventCatchFunction.None;
    }
  }

  internal void Reset()
  {
    IsCatch = false;
    IsWatch = false;
    Message = null;
  }
}
