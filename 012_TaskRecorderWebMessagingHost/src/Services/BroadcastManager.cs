/*
 * Tracks pending broadcast requests per instance id and picks out the socket reply that answers
 * each one. StartHandling registers a watcher for an instance and the socket ids it covers, and
 * drops it after ten seconds unless it is replaced or stopped first. HandleBroadcastSocketMessage
 * finds the watcher that owns the sending socket and runs the JSON through four checks in fixed
 * order: find-element result, attach tab id, active info, then element function. On the first
 * match it stamps the watcher, hands it back through the out parameter and removes it.
 * GetBroadcastFunction separately classifies an outgoing request by its "function" name and
 * "tabId".
 */
using System.Collections.Concurrent;

namespace TaskRecorder.WebMessagingHost.Services;

internal class BroadcastManager
{
  private const string HighlightFunction = "element_highlight";
  private const string FindElementFunction = "findElement";
  private const string FindElementsFunction = "findElements";
  private const string GetTabIdByTabUrlFunction = "getTabIdByTabUrl";
  private const string GetTabIdByTabHeaderFunction = "getTabIdByTabHeader";
  private const string GetActiveInfoFunction = "getActiveInfo";
  private const string ElementFunctionFunction = "element_custom_function";

  /// <summary>
  /// Static, so every BroadcastManager instance shares the same watchers, keyed by instance id,
  /// with at most one watcher per id.
  /// </summary>
  private static readonly ConcurrentDictionary<string, BroadcastAction> _instanceWatcher = new();

  /// <summary>
  /// Returns false both when no watcher owns the socket and when a reply matched and broadcastData
  /// is set. It returns true only when a watcher exists but the message passed none of the checks.
  /// </summary>
  internal bool HandleBroadcastSocketMessage(string socketId, string json, out BroadcastAction? broadcastData)
  {
    broadcastData = null;

    var instanceId = FindWatchingInstanceId(socketId);
    if (string.IsNullOrEmpty(instanceId))
    {
      return false;
    }

    if (FindElementHasValue(json))
    {
      _instanceWatcher[instanceId].InstanceId = instanceId;
      _instanceWatcher[instanceId].BroadcastFunctions = BroadcastFunctions.FindElement;
      broadcastData = _instanceWatcher[instanceId];
      // Removing the watcher means later messages from the same sockets are no longer captured,
      // but the caller still holds the object through broadcastData.
      StopHandling(instanceId);
      return false;
    }

    if (AttachHasValue(json))
    {
      _instanceWatcher[instanceId].InstanceId = instanceId;
      _instanceWatcher[instanceId].BroadcastFunctions = BroadcastFunctions.AttachUrl;
      broadcastData = _instanceWatcher[instanceId];
      StopHandling(instanceId);
      return false;
    }

    // Matches any root-level integer "tabId" other than -1, for example {"tabId":5}. It is only
    // reached when the two earlier checks failed.
    if (GetActiveInfoValue(json))
    {
      try
      {
        _instanceWatcher[instanceId].InstanceId = instanceId;
        _instanceWatcher[instanceId].BroadcastFunctions = BroadcastFunctions.GetActiveInfo;
        broadcastData = _instanceWatcher[instanceId];
      }
      catch { /* Ignore */ }

      StopHandling(instanceId);
      return false;
    }

    if (ElementFunctionValue(json))
    {
      _instanceWatcher[instanceId].InstanceId = instanceId;
      _instanceWatcher[instanceId].BroadcastFunctions = BroadcastFunctions.ElementFunction;
      broadcastData = _instanceWatcher[instanceId];
      StopHandling(instanceId);
      return false;
    }

    return true;
  }

  internal void StartHandling(string instanceId, string[] socketIds)
  {
    var watcher = new BroadcastAction
    {
      IsWatch = true,
      SocketIds = socketIds,
    };
    // Assigning by key replaces any earlier watcher for the same instance id.
    _instanceWatcher[instanceId] = watcher;

    // Automatically remove the watcher if no message has been received after a delay.
    _ = Task.Run(async () =>
    {
      await Task.Delay(TimeSpan.FromSeconds(10));

      // The reference check keeps an older timer from removing a newer watcher. If one starts at 0
      // s and another at 8 s, the first timer fires at 10 s, sees a different object and leaves
      // it, and the second removes it at 18 s.
      if (_instanceWatcher.TryGetValue(instanceId, out var current) && ReferenceEquals(current, watcher))
      {
        StopHandling(instanceId);
      }
    });
  }

  internal void StopHandling(string instanceId)
  {
    // Does nothing if the id is already gone, so a timer and a matched reply can both call it.
    _ = _instanceWatcher.TryRemove(instanceId, out _);
  }

  /// <summary>
  /// Highlight matches whatever the tabId is, and every other function needs tabId 0 exactly. A
  /// missing tabId reads as null, so {"function":"findElement"} gives None, while adding "tabId":0
  /// gives FindElement. Parse or type errors also give None.
  /// </summary>
  internal static BroadcastFunctions GetBroadcastFunction(string jsonString)
  {
    try
    {
      var node = System.Text.Json.Nodes.JsonNode.Parse(jsonString);
      var function = node?["function"]?.GetValue<string>();
      var tabId = node?["tabId"]?.GetValue<long?>();

      return function switch
      {
        HighlightFunction => BroadcastFunctions.Highlight,
        FindElementFunction when tabId == 0 => BroadcastFunctions.FindElement,
        FindElementsFunction when tabId == 0 => BroadcastFunctions.FindElements,
        GetTabIdByTabUrlFunction when tabId == 0 => BroadcastFunctions.AttachUrl,
        GetTabIdByTabHeaderFunction when tabId == 0 => BroadcastFunctions.AttachTitle,
        GetActiveInfoFunction when tabId == 0 => BroadcastFunctions.GetActiveInfo,
        ElementFunctionFunction when tabId == 0 => BroadcastFunctions.ElementFunction,
        _ => BroadcastFunctions.None,
      };
    }
    catch
    {
      return BroadcastFunctions.None;
    }
  }

  private static bool AttachHasValue(string jsonString)
  {
    try
    {
      using var doc = System.Text.Json.JsonDocument.Parse(jsonString);
      // {"message":42} is true, while {"message":-1}, {"message":"x"} and non-integer numbers such
      // as 1.5 are false.
      return doc.RootElement.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == System.Text.Json.JsonValueKind.Number && messageElement.TryGetInt32(out var tabId) && tabId != -1;
    }
    catch (System.Text.Json.JsonException)
    {
      return false;
    }
  }

  private static bool GetActiveInfoValue(string jsonString)
  {
    try
    {
      using var doc = System.Text.Json.JsonDocument.Parse(jsonString);

      // Check if the tabId property exists and has a numeric value
      return doc.RootElement.TryGetProperty("tabId", out var tabIdElement) && tabIdElement.ValueKind == System.Text.Json.JsonValueKind.Number && tabIdElement.TryGetInt32(out var tabId) && tabId != -1;
    }
    catch (System.Text.Json.JsonException)
    {
      return false;
    }
  }

  /// <summary>
  /// Expects {"message":[{"message":{"response":{...}}}]} and is true once any response property is
  /// an Int32 number. A missing property or non-array throws and ends in false.
  /// </summary>
  private static bool FindElementHasValue(string jsonString)
  {
    try
    {
      // Parse the JSON string
      using var doc = System.Text.Json.JsonDocument.Parse(jsonString);
      var root = doc.RootElement;

      // Check if "message" is an array
      foreach (var messageItem in root.GetProperty("message").EnumerateArray())
      {
        var innerMessage = messageItem.GetProperty("message");
        var response = innerMessage.GetProperty("response");

        // Ensure response is an object
        if (response.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
          continue; // Skip if response is not an object
        }

        // Iterate over the properties of the "response" object
        foreach (var property in response.EnumerateObject())
        {
          var value = property.Value;

          // Check if the value is an integer
          if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out _))
          {
            return true; // Found a numeric value
          }
        }
      }

      // No numeric property had an integer value
      return false;
    }
    catch
    {
      // If there's any issue parsing the JSON or accessing properties, return false
      return false;
    }
  }

  /// <summary>
  /// Expects {"message":{"response":...}}, and only a string response counts.
  /// </summary>
  private static bool ElementFunctionValue(string jsonString)
  {
    try
    {
      using var doc = System.Text.Json.JsonDocument.Parse(jsonString);
      var root = doc.RootElement;

      var message = root.GetProperty("message");
      var response = message.GetProperty("response");

      // Check if response is a string
      if (response.ValueKind == System.Text.Json.JsonValueKind.String)
      {
        return true;
      }

      return false;
    }
    catch
    {
      // If there's any issue parsing the JSON or accessing properties, return false
      return false;
    }
  }

  /// <summary>
  /// Returns null when no watcher includes the socket. If several do, the one returned depends on
  /// the dictionary's enumeration order.
  /// </summary>
  private static string FindWatchingInstanceId(string socketId)
  {
    foreach (var instance in _instanceWatcher)
    {
      if (instance.Value.IncludeSocket(socketId))
        return instance.Key;
    }

    return null;
  }
}
