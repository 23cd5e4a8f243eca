/*
 * Lets the user pick a page element: it starts a selector, reads events until the first Click, and
 * maps that event's XPaths, HTML, id, class and name into WebElementData.
 */
using TaskRecorder.Core.Models;
using TaskRecorder.Core.Services.Chromium;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Core.Services.WebHostService;

public class WebHostService
{
    public async Task<WebElementData?> SelectElementAsync(
        ElementSelectorOptions options,
        CancellationToken cancellationToken = default)
    {
        WebElementData? result = null;

        using var selector = ChromiumEventCatcher.StartSelector(calledFromRecorder: true);

        try
        {
            // Non-click events are skipped. If the channel completes without a click, or the
            // caller cancels, the result stays null; an error completing the channel still
            // propagates.
            await foreach (var item in selector.Events.ReadAllAsync(cancellationToken))
            {
                if (item.EventType == BrowserEventType.Click)
                {
                    result = new WebElementData(
                        xpath: item.AbsoluteXPathToElement,
                        fullHtml: item.FullHTML,
                        relativeXpath: item.XPathToElement,
                        id: item.ElementId,
                        className: item.ElementClass,
                        name: item.ElementName);
                    break;
                }
            }
        }
        catch when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Stop runs here, before the using disposes the selector.
            selector.Stop();
        }

        return result;
    }
}
