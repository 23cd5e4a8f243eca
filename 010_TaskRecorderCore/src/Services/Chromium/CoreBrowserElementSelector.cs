/*
 * Streams browser events, captured through the web-host message service, into a channel. Start
 * creates a new unbounded channel and token source, then launches a background loop. The loop asks
 * the host to start catching, polls for events, turns each usable reply into CatchEventArgs and
 * writes it to the channel that Events exposes. Stop and Dispose cancel the loop and complete the
 * writer, and the loop's finally always tells the host to stop catching. Every function is sent
 * with the message service's instance id as the pipe name.
 */
using System.Text.Json;
using System.Threading.Channels;
using Splat;
using TaskRecorder.Core.Models;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Core.Services.Chromium;

internal sealed class CoreBrowserElementSelector : IElementSelector, IWebElementSelector, IDisposable
{
    private readonly IWebHostMessageService _webHostMessageService = Locator.Current.GetService<IWebHostMessageService>()!;
    private const int DefaultTimeout = 1000;
    private Channel<CatchEventArgs>? _channel;
    private CancellationTokenSource? _clientCancellationTokenSource;
    private bool _disposed;

    public ChannelReader<CatchEventArgs> Events
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Readers must call Start first, because there is no channel before that.
            return _channel?.Reader ?? throw new InvalidOperationException("Selector has not been started.");
        }
    }

    public void Start(bool calledFromRecorder)
    {

        _webHostMessageService.ManualReset();
        ObjectDisposedException.ThrowIf(_disposed, this);

        var options = new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false
        };

        _channel = Channel.CreateUnbounded<CatchEventArgs>(options);
        _clientCancellationTokenSource = new CancellationTokenSource();

        try
        {
            var cancellationToken = _clientCancellationTokenSource.Token;
            // The loop is not awaited, so its failures reach readers only as the channel's
            // completion; the catch covers only failure to schedule it.
            _ = Task.Run(() => RunClientAsync(_channel.Writer, _webHostMessageService.GetInstanceId(), calledFromRecorder, cancellationToken), cancellationToken);
        }
        catch (Exception ex)
        {
            _channel.Writer.TryComplete(ex);
            _clientCancellationTokenSource.Cancel();
            _clientCancellationTokenSource.Dispose();
            throw;
        }
    }

    public void Stop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Stop leaves the token source undisposed; Dispose releases it.
        _clientCancellationTokenSource?.Cancel();
        _channel?.Writer.TryComplete();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Dispose cancels the poll loop before releasing its token source.
        _clientCancellationTokenSource?.Cancel();
        _clientCancellationTokenSource?.Dispose();
        _channel?.Writer.TryComplete();
        _disposed = true;
    }

    private async Task RunClientAsync(
        ChannelWriter<CatchEventArgs> writer,
        string pipeName,
        bool calledFromRecorder,
        CancellationToken cancellationToken)
    {
        try
        {
            var startFunction = new StartEventCatcherFunction(pipeName, 0, DefaultTimeout) { CalledFromRecorder = calledFromRecorder };

            await _webHostMessageService.SendMessageAndWaitAsync(startFunction.ToJsonString(), cancellationToken);
            // The loop has no exit condition: it ends only through an exception, normally the
            // OperationCanceledException from a delay or a send once the token is cancelled.
            while (true)
            {
                var checkFunction = new CheckForEventFunction(pipeName, 0, DefaultTimeout)
                {
                    LCtrlPressed = ChromiumEventCatcher.LCtrlPressed
                };
                var jsonString = await _webHostMessageService.SendMessageAndWaitSourceAsync(checkFunction.ToJsonString(), cancellationToken);
                using var document = JsonDocument.Parse(jsonString);
                var root = document.RootElement;
                // A reply counts as no event yet if it is not an object, lacks a non-empty
                // "message" object, or has an eventType that does not parse as BrowserEventType.
                // Because TryGetString returns numbers as raw text, an eventType of 2 parses by
                // the enum's numeric value, while a missing eventType gives null and fails.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("message", out var messageElement) || messageElement.ValueKind != JsonValueKind.Object || !messageElement.EnumerateObject().Any() || !Enum.TryParse<BrowserEventType>(TryGetString(messageElement, "eventType"), out var catchedByType))
                {
                    await Task.Delay(100, cancellationToken);
                    continue;
                }
                CatchEventArgs catchedBy = new(catchedByType)
                {
                    URL = TryGetString(messageElement, "url"),
                    ElementId = TryGetString(messageElement, "elementId"),
                    ElementClass = TryGetString(messageElement, "elementClass"),
                    ElementName = TryGetString(messageElement, "elementName"),
                    FullHTML = TryGetString(messageElement, "fullHtml") ?? string.Empty,
                    XPathToElement = TryGetString(messageElement, "xPathToElement"),
                    AbsoluteXPathToElement = TryGetString(messageElement, "absoluteXPathToElement"),
                    Keys = TryGetString(messageElement, "keys")
                };
                // The channel is unbounded, so this write never waits for readers; it throws only
                // on cancellation or once the writer is completed.
                await writer.WriteAsync(catchedBy, cancellationToken);
                await Task.Delay(100, cancellationToken);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            writer.TryComplete(ex);
        }
        finally
        {
            var stopFunction = new StopEventCatcherFunction(pipeName, 0, DefaultTimeout) { CalledFromRecorder = calledFromRecorder };
            // CancellationToken.None lets the stop request go out even though the loop's own token
            // is already cancelled.
            await _webHostMessageService.SendMessageAndWaitSourceAsync(stopFunction.ToJsonString(), CancellationToken.None);
        }
    }

    /// <summary>
    /// Strings are returned as they are and numbers as their JSON text (1.50 stays "1.50"); a
    /// missing property or any other kind, such as true, null or an object, gives null.
    /// </summary>
    private static string? TryGetString(JsonElement element, string propertyName)
    {
        if (element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String)
        {
            return value.GetString();
        }

        if (element.TryGetProperty(propertyName, out var numberValue) && numberValue.ValueKind == JsonValueKind.Number)
        {
            return numberValue.GetRawText();
        }

        return null;
    }
}
