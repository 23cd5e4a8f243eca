/*
 * Start runs a background loop. It asks WebHostService for a picked element, turns the result into
 * a WebUserEvent, appends it to the event recorder, and waits 50 ms before asking again. Stop
 * cancels the token, and the loop ends at its next check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TaskRecorder.Core.Services.Chromium;
using Splat;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models.Events;

namespace TaskRecorder.Core.Services.Implementation;

public class WebRecorder : IEnableLogger
{
    IEventRecorder _recorder = Locator.Current.GetService<IEventRecorder>()!;
    private CancellationTokenSource _cts;

    #region Methods

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => QueueHandle(_cts.Token), _cts.Token);
    }

    public void Stop()
    {
        _cts?.Cancel();
    }

    private async Task QueueHandle(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pickedElement = await Locator.Current.GetService<WebHostService.WebHostService>()
                ?.SelectElementAsync(ElementSelectorOptions.Default, ct);

            await _recorder.AppendWebEvent(new WebUserEvent
            {
                EventType = pickedElement.EventType.GetValueOrDefault(),
                FullHtml = pickedElement.FullHTML,
                XPath = pickedElement.XPath,
                NodeClass = pickedElement.ClassName,
                NodeId = pickedElement.Id
            });

            // This delay ignores the token, so it always lasts the full 50 ms; cancellation is
            // seen at the loop condition.
            await Task.Delay(TimeSpan.FromMilliseconds(50), CancellationToken.None);
        }
    }

    #endregion
}
