/*
 * Represents one element in a Chromium tab and reaches it through a web host message service taken
 * from the Splat locator. Each public override hands off to a private async counterpart and waits
 * for it through the GetTaskResultSync or TaskRunSync extensions. Each async method builds a typed
 * request carrying the service's instance id and this element's tab, element and frame ids, then
 * sends it as a JSON string and reads the reply's "message" and "response" entries. Most calls get
 * a local deadline of DefaultTimeout. GetAbsolutePositionAsync uses the caller's timeout instead,
 * and GetTextAsync has no local deadline. Element lists come back as new instances that keep this
 * element's tab and frame.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Splat;
using TaskRecorder.Core.Services.Chromium;
using TaskRecorder.Shared.Extensions;
using TaskRecorder.Shared.Models.JsonServices;

namespace TaskRecorder.Core.Models;

public sealed class ChromiumCoreElement : WebElement
{
    /// <summary>
    /// Reply text that SelectOptionAsync treats as success; any other string reply raises an
    /// exception.
    /// </summary>
    internal const string CompleteMessage = "complete";
    /// <summary>
    /// Milliseconds; it is the timeout field inside each request and also the local cancellation
    /// deadline in most methods.
    /// </summary>
    internal const int DefaultTimeout = 15_000;

    /// <summary>
    /// Resolved from the Splat locator when the element is constructed; every request in this class
    /// is sent through it.
    /// </summary>
    private readonly IWebHostMessageService? _webHostMessageService = Locator.Current.GetService<IWebHostMessageService>();
    private readonly int _tabId;
    private readonly long _elementId;
    private readonly long _frameId;

    /// <summary>
    /// The ids are stored as given and copied into every request; frameId defaults to 0.
    /// </summary>
    public ChromiumCoreElement(int tabId, long elementId, long frameId = 0)
    {
        _tabId = tabId;
        _elementId = elementId;
        _frameId = frameId;
    }

    public override string GetText()
    {
        return GetTextAsync().GetTaskResultSync();
    }

    public override string? GetProperty(string propertyName)
    {
        return GetPropertyAsync(propertyName).GetTaskResultSync();
    }

    public override void SelectOption()
    {
        SelectOptionAsync().TaskRunSync();
    }

    public override List<WebElement> GetChildElements()
    {
        return GetChildElementsAsync().GetTaskResultSync();
    }

    public override List<WebElement> All()
    {
        return AllAsync().GetTaskResultSync();
    }

    public override Rectangle GetAbsolutePosition(int timeout_ms)
    {
        return GetAbsolutePositionAsync(timeout_ms).GetTaskResultSync();
    }

    public override string MemberCall(string customFunction)
    {
        return MemberCallAsync(customFunction).GetTaskResultSync();
    }

    private async Task<string> MemberCallAsync(string customFunction)
    {
        // Disposed when the method returns, so the deadline covers only this send-and-wait.
        using var defaultCancel = CreateDefaultCancellationTokenSource();

        var message = new ElementCustomFunction(_webHostMessageService.GetInstanceId(), _tabId, DefaultTimeout)
        {
            ElementId = _elementId,
            FrameId = _frameId,
            ElementFunction = customFunction
        };

        var response = await _webHostMessageService.SendMessageAndWaitAsync(message.ToJsonString(), defaultCancel.Token);

        // No reply, or a reply without a "message" entry, gives an empty string rather than an
        // exception.
        if (response is null || response["message"] is null)
        {
            return string.Empty;
        }

        var responseElement = response["message"]?["response"];

        if (responseElement is not null)
        {
            try
            {
                // The response is treated as JSON and read as a string. For example, "abc" in
                // quotes yields abc, and JSON null yields an empty string through the ?? operator.
                // A number such as 42 cannot be deserialized to a string, so the catch returns the
                // raw text "42".
                return JsonSerializer.Deserialize<string>(responseElement.ToString()) ?? string.Empty;
            }
            catch
            {
                return responseElement.ToString();
            }
        }

        return string.Empty;
    }

    private async Task<Rectangle> GetAbsolutePositionAsync(int timeoutMilliseconds)
    {
        // The caller's timeout bounds only the local wait, while the request itself still carries
        // DefaultTimeout.
        using var defaultCancel = new CancellationTokenSource(timeoutMilliseconds);

        var message = new ElementGetScreenPosition(_webHostMessageService.GetInstanceId(), _tabId, DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };

        var jsonObject = await _webHostMessageService.SendMessageAndWaitAsync(message.ToJsonString(), defaultCancel.Token);
        // Coordinates arrive as doubles, and the int casts truncate them, so a left of 12.9
        // becomes 12.
        return new Rectangle(
            (int)jsonObject["message"]!["response"]!["left"]!.GetDouble(),
            (int)jsonObject["message"]!["response"]!["top"]!.GetDouble(),
            (int)jsonObject["message"]!["response"]!["width"]!.GetDouble(),
            (int)jsonObject["message"]!["response"]!["height"]!.GetDouble());
    }

    private async Task<List<WebElement>> AllAsync()
    {
        var result = new List<WebElement>();
        using var defaultCancel = CreateDefaultCancellationTokenSource();
        var message = new ElementAllFunction(_webHostMessageService.GetInstanceId(), _tabId, DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };

        // This call returns the raw reply text, which is parsed here. The document is disposed at
        // method end, but the ids read from it are plain longs and stay valid.
        var response = await _webHostMessageService.SendMessageAndWaitSourceAsync(message.ToJsonString(), defaultCancel.Token);
        using var doc = JsonDocument.Parse(response);
        var jsonObject = doc.RootElement;

        var responseElement = jsonObject.GetProperty("message").GetProperty("response");
        // An array reply is a list of numeric element ids, and each one becomes a new element in
        // the same tab and frame.
        if (responseElement.ValueKind == JsonValueKind.Array)
        {
            responseElement = jsonObject.GetProperty("message").GetProperty("response");
            foreach (var element in responseElement.EnumerateArray())
            {
                var id = element.GetInt64();
                result.Add(new ChromiumCoreElement(_tabId, id, _frameId));
            }
        }
        else
        {
            responseElement = jsonObject.GetProperty("message").GetProperty("response");
            // A non-array reply must be the string "-1", which means no elements and gives an
            // empty list. Any other string throws with the whole reply text. GetString itself
            // throws if the value is neither a string nor null.
            if (responseElement.GetString() == "-1")
            {
                return result;
            }

            throw new Exception($"Frame {_frameId}: {response}");
        }

        return result;
    }

    /// <summary>
    /// Parses the reply exactly as AllAsync does; only the request type sent differs.
    /// </summary>
    private async Task<List<WebElement>> GetChildElementsAsync()
    {
        var result = new List<WebElement>();

        using var defaultCancel = CreateDefaultCancellationTokenSource();

        var message = new ElementGetChildElementsFunction(_webHostMessageService.GetInstanceId(), _tabId, DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };

        var response = await _webHostMessageService.SendMessageAndWaitSourceAsync(message.ToJsonString(), defaultCancel.Token);
        using var doc = JsonDocument.Parse(response);
        var jsonObject = doc.RootElement;

        var responseElement = jsonObject.GetProperty("message").GetProperty("response");
        if (responseElement.ValueKind == JsonValueKind.Array)
        {
            responseElement = jsonObject.GetProperty("message").GetProperty("response");
            foreach (var element in responseElement.EnumerateArray())
            {
                var id = element.GetInt64();
                result.Add(new ChromiumCoreElement(_tabId, id, _frameId));
            }
        }
        else
        {
            responseElement = jsonObject.GetProperty("message").GetProperty("response");
            if (responseElement.GetString() == "-1")
            {
                return result;
            }

            throw new Exception($"Frame {_frameId}: {response}");
        }

        return result;
    }

    private async Task SelectOptionAsync()
    {
        using var defaultCancel = CreateDefaultCancellationTokenSource();

        var message = new ElementSelectOptionFunction(_webHostMessageService.GetInstanceId(), _tabId, DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };
        var jsonObject = await _webHostMessageService.SendMessageAndWaitAsync(message.ToJsonString(), defaultCancel.Token);
        var messageText = string.Empty;
        // Throws only when the reply has a frameId and a string response other than "complete".
        // Replies of any other shape return without error.
        if (jsonObject["message"]!["frameId"].HasValue && jsonObject["message"]!["response"]!.TryGetString(out messageText) && messageText != CompleteMessage)
        {
            throw new Exception($"Frame {_frameId}: {messageText}");
        }
    }

    private async Task<string?> GetPropertyAsync(string propertyName)
    {
        using var defaultCancel = CreateDefaultCancellationTokenSource();

        var message = new ElementGetPropertyFunction(_webHostMessageService.GetInstanceId(), _tabId, DefaultTimeout)
        {
            ElementId = _elementId,
            FrameId = _frameId,
            PropertyName = propertyName
        };
        var jsonObject = await _webHostMessageService.SendMessageAndWaitAsync(message.ToJsonString(), defaultCancel.Token);
        var text = string.Empty;

        // Returns the "property" string from the response when the reply carries a frameId; in
        // every other case it returns null.
        if (jsonObject["message"]!["frameId"].HasValue && jsonObject["message"]!["response"]!["property"].TryGetString(out text))
        {
            return text;
        }

        return null;
    }

    private async Task<string> GetTextAsync()
    {
        var message = new ElementGetTextFunction(_webHostMessageService.GetInstanceId(), _tabId, DefaultTimeout)
        { ElementId = _elementId, FrameId = _frameId };

        // CancellationToken.None gives this wait no local deadline, unlike the other methods.
        var jsonObject = await _webHostMessageService.SendMessageAndWaitAsync(message.ToJsonString(), CancellationToken.None);
        var text = string.Empty;

        // On success the text sits at message.response.text.
        if (jsonObject["message"]!["frameId"].HasValue && jsonObject["message"]!["response"]!["text"].TryGetString(out text))
        {
            return text;
        }

        // When "message" is itself a string, it is taken as the host's error text and included in
        // the exception.
        if (jsonObject["message"]!.TryGetString(out var messageText))
        {
            throw new Exception($"Frame {_frameId}: {messageText}");
        }

        throw new Exception($"Frame {_frameId}: Unknown error.");
    }

    /// <summary>
    /// A fresh source on each call, with the timer starting now; callers dispose it with using.
    /// </summary>
    private CancellationTokenSource CreateDefaultCancellationTokenSource()
    {
        return new CancellationTokenSource(DefaultTimeout);
    }

}
