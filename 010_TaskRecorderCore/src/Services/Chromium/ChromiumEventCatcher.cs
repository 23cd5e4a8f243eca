/*
 * Creates a browser element selector, starts it and returns it already started. If Start throws,
 * the selector is disposed before the exception is rethrown, so callers never get a half-started
 * instance.
 */
using System;
using TaskRecorder.Core.Models;

namespace TaskRecorder.Core.Services.Chromium;

public static class ChromiumEventCatcher
{
    private static bool _calledFromRecorder;
    public static event EventHandler<CatchEventArgs> OnEventCatch;
    public static bool LCtrlPressed { get; set; }

    public static IWebElementSelector StartSelector(bool calledFromRecorder)
    {
        CoreBrowserElementSelector coreBrowserElementSelector = new CoreBrowserElementSelector();
        try
        {
            coreBrowserElementSelector.Start(calledFromRecorder);
            return coreBrowserElementSelector;
        }
        catch
        {
            coreBrowserElementSelector.Dispose();
            throw;
        }
    }
}
