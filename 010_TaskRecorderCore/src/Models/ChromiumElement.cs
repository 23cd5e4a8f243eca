/*
 * Represents one element in a Chromium tab and talks to the browser synchronously through the
 * static ChromiumMessagingClient, over the browser's current pipe, using Newtonsoft JSON objects.
 * Each operation first waits for a connection to that pipe under a deadline. It then sends a typed
 * request tagged with the pipe name, tab, element and frame ids, and reads the reply. Replies are
 * unwrapped the same way in most methods: if "message" is an object with a frameId, the payload is
 * its "response", otherwise the message itself is the payload. GetIdentifier turns the element
 * into a ChromiumElementIdentifier that can rebuild it later.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using TaskRecorder.Core.Services.Chromium;
using TaskRecorder.Shared.Models.JsonServices;

namespace TaskRecorder.Core.Models;

public sealed class ChromiumElement : WebElement, IIdentifiable<ChromiumElement>, IIdentifiable
{
    private ChromiumBrowser _browser;
    private int _tabId;
    private long _elementId;
    private long _frameId;

    /// <summary>
    /// Delegates to the owning browser; the element keeps no name of its own.
    /// </summary>
    public string BrowserName => _browser.BrowserName;

    public ChromiumElement(ChromiumBrowser browser, int tabId, long elementId, long frameId = 0)
    {
        _browser = browser;
        _tabId = tabId;
        _elementId = elementId;
        _frameId = frameId;
    }

    public override string GetText()
    {
        using var cts = new CancellationTokenSource(ChromiumMessagingClient.DefaultTimeout);
        // The pipe name is read from the browser on each call, so requests follow whatever pipe
        // the browser currently uses. The wait ends when the connection is made or the token
        // cancels.
        ChromiumMessagingClient.WaitForConnection(_browser.CurrentPipeName, cts.Token);

        var messageSender = new ElementGetTextFunction(_browser.CurrentPipeName, _tabId, ChromiumMessagingClient.DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };
        var response = ChromiumMessagingClient.SendWithResponse(messageSender);
        var msg = response["message"];
        // For example, {"message":{"frameId":0,"response":{"text":"Hi"}}} gives payload
        // {"text":"Hi"}. A bare string such as {"message":"error"} has no values, so the check
        // below throws with that text.
        var payload = msg.HasValues && msg.ToObject<JObject>().ContainsKey("frameId") ? msg["response"] : msg;
        if (payload.HasValues)
        {
            return payload["text"].ToString();
        }

        throw new Exception($"Frame {_frameId}: {payload}");
    }

    public override string GetProperty(string propertyName)
    {
        using var cts = new CancellationTokenSource(ChromiumMessagingClient.DefaultTimeout);
        ChromiumMessagingClient.WaitForConnection(_browser.CurrentPipeName, cts.Token);

        var messageSender = new ElementGetPropertyFunction(_browser.CurrentPipeName, _tabId, ChromiumMessagingClient.DefaultTimeout)
        {
            ElementId = _elementId,
            FrameId = _frameId,
            PropertyName = propertyName
        };
        var response = ChromiumMessagingClient.SendWithResponse(messageSender);
        var msg = response["message"];
        var payload = msg.HasValues && msg.ToObject<JObject>().ContainsKey("frameId") ? msg["response"] : msg;
        // The null-conditional operator returns null when the payload has no "property" entry.
        return payload["property"]?.ToString();
    }

    public override void SelectOption()
    {
        using var cts = new CancellationTokenSource(ChromiumMessagingClient.DefaultTimeout);
        ChromiumMessagingClient.WaitForConnection(_browser.CurrentPipeName, cts.Token);

        var messageSender = new ElementSelectOptionFunction(_browser.CurrentPipeName, _tabId, ChromiumMessagingClient.DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };
        var response = ChromiumMessagingClient.SendWithResponse(messageSender);
        var msg = response["message"];
        // Success requires the payload text to equal "complete" exactly; any other text, including
        // an error message, is thrown.
        var payload = msg.HasValues && msg.ToObject<JObject>().ContainsKey("frameId") ? msg["response"].ToString() : msg.ToString();
        if (payload != "complete")
        {
            throw new Exception($"Frame {_frameId}: {payload}");
        }
    }

    public override List<WebElement> GetChildElements()
    {
        var result = new List<WebElement>();

        using var cts = new CancellationTokenSource(ChromiumMessagingClient.DefaultTimeout);
        ChromiumMessagingClient.WaitForConnection(_browser.CurrentPipeName, cts.Token);

        var messageSender = new ElementGetChildElementsFunction(_browser.CurrentPipeName, _tabId, ChromiumMessagingClient.DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };
        var response = ChromiumMessagingClient.SendWithResponse(messageSender);
        var msg = response["message"];
        var payload = msg.HasValues && msg.ToObject<JObject>().ContainsKey("frameId") ? msg["response"] : msg;
        if (payload.HasValues)
        {
            // The ids are expected as an object keyed "0", "1", and so on, not as a JSON array.
            // Count gives the number of entries, and each index is looked up by its string key.
            // For example, {"0":"15","1":"22"} yields elements 15 and 22.
            for (var i = 0; i < payload.Count(); i++)
            {
                var id = long.Parse(payload[i.ToString()].ToString());
                result.Add(new ChromiumElement(_browser, _tabId, id, _frameId));
            }
        }
        else if (payload.ToString() == "-1")
        {
            // A payload with no children whose text is "-1" means nothing was found, so the list
            // stays empty.
            return result;
        }
        else
        {
            // Any other childless payload is taken as an error text.
            throw new Exception($"Frame {_frameId}: {payload}");
        }

        return result;
    }

    /// <summary>
    /// Uses the same reply format and parsing as GetChildElements; only the request type differs.
    /// </summary>
    public override List<WebElement> All()
    {
        var result = new List<WebElement>();

        using var cts = new CancellationTokenSource(ChromiumMessagingClient.DefaultTimeout);
        ChromiumMessagingClient.WaitForConnection(_browser.CurrentPipeName, cts.Token);

        var messageSender = new ElementAllFunction(_browser.CurrentPipeName, _tabId, ChromiumMessagingClient.DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };
        var response = ChromiumMessagingClient.SendWithResponse(messageSender);
        var msg = response["message"];
        var payload = msg.HasValues && msg.ToObject<JObject>().ContainsKey("frameId") ? msg["response"] : msg;
        if (payload.HasValues)
        {
            for (var i = 0; i < payload.Count(); i++)
            {
                var id = long.Parse(payload[i.ToString()].ToString());
                result.Add(new ChromiumElement(_browser, _tabId, id, _frameId));
            }
        }
        else if (payload.ToString() == "-1")
        {
            return result;
        }
        else
        {
            throw new Exception($"Frame {_frameId}: {payload}");
        }

        return result;
    }

    public override Rectangle GetAbsolutePosition(int timeout_ms)
    {
        // Here timeout_ms bounds only the wait for the pipe connection, and the request still
        // carries DefaultTimeout.
        using var cts = new CancellationTokenSource(timeout_ms);
        ChromiumMessagingClient.WaitForConnection(_browser.CurrentPipeName, cts.Token);

        var messageSender = new ElementGetScreenPosition(_browser.CurrentPipeName, _tabId, ChromiumMessagingClient.DefaultTimeout)
        { FrameId = _frameId, ElementId = _elementId };
        var jsonObject = ChromiumMessagingClient.SendWithResponse(messageSender);
        return new Rectangle(jsonObject["message"]["response"].Value<int>("left"),
            jsonObject["message"]["response"].Value<int>("top"),
            jsonObject["message"]["response"].Value<int>("width"),
            jsonObject["message"]["response"].Value<int>("height"));
    }

    public override string MemberCall(string customFunction)
    {
        using var cts = new CancellationTokenSource(ChromiumMessagingClient.DefaultTimeout);
        ChromiumMessagingClient.WaitForConnection(_browser.CurrentPipeName, cts.Token);

        var messageSender = new ElementCustomFunction(_browser.CurrentPipeName, _tabId, ChromiumMessagingClient.DefaultTimeout)
        { FrameId = _frameId, ElementId = _elementId, ElementFunction = customFunction };

        var jsonObject = ChromiumMessagingClient.SendWithResponse(messageSender);
        // A reply with no values, or without a "message" key, gives an empty string.
        if (!jsonObject.HasValues || !jsonObject.ContainsKey("message")) return string.Empty;
        var response = jsonObject["message"].ToObject<JObject>();

        if (response.HasValues && response.ContainsKey("response"))
        {
            // ToString gives the bare text for a string value and indented JSON for an object or
            // array, so callers may get either form.
            return response["response"].ToString();
        }

        return string.Empty;
    }

    /// <summary>
    /// Built from the browser's own identifier plus the three ids, so restoring it recreates a
    /// browser and then an element with the same tab, element and frame.
    /// </summary>
    public ISerializableIdentifier<ChromiumElement> GetIdentifier()
    {
        return new ChromiumElementIdentifier(_browser.GetIdentifier(), _tabId, _elementId, _frameId);
    }

    /// <summary>
    /// The non-generic interface member forwards to the typed method above.
    /// </summary>
    ISerializableIdentifier IIdentifiable.GetIdentifier()
    {
        return GetIdentifier();
    }
}
