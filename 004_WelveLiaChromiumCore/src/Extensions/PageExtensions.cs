/*
 * Wraps JavaScript calls into a React Flow canvas page so C# can drive it. Most methods call
 * functions the page defines on window (fitView, clearBackground, calcBounds, setCanvasViewport)
 * or wait on values it sets (initializedData, canvasReady). The screenshot handler uses these
 * helpers in a fixed order: hide excluded elements, measure the canvas bounds, then move the
 * viewport and wait for frames before each capture.
 */
using WelveLia.ChromiumCore.Models;
using PuppeteerSharp;

namespace WelveLia.ChromiumCore.Extensions;

/// <summary>Extension methods for Puppeteer pages used in ChromiumCore.</summary>
public static class PageExtensions
{
    private const string REACT_FLOW_SELECTOR = ".react-flow__viewport";

    public static Task FitCanvasView(this IPage page)
    {
        return page.EvaluateFunctionAsync("() => window.fitView()");
    }

    public static Task ClearCanvasBackground(this IPage page)
    {
        return page.EvaluateFunctionAsync("() => window.clearBackground()");
    }

    public static Task HideElementsExcludedFromMapExport(this IPage page)
    {
        return page.EvaluateFunctionAsync("""
        () => document
            .querySelectorAll('[data-exclude-from-map-export="true"]')
            .forEach(element => element.style.display = 'none')
        """);
    }

    public static Task<Rect> GetCanvasBounds(this IPage page)
    {
        // calcBounds receives the React Flow viewport element and its result is deserialized into
        // a Rect.
        return page.EvaluateExpressionAsync<Rect>($"window.calcBounds(document.querySelector('{REACT_FLOW_SELECTOR}'))");
    }

    public static Task WaitCanvasInitializedData(this IPage page, int? timeoutMs)
    {
        return page.WaitForFunctionAsync("() => window.initializedData !== undefined",
            new WaitForFunctionOptions { Timeout = timeoutMs });
    }

    public static Task<CanvasInitializedData> GetCanvasInitializedData(this IPage page)
    {
        return page.EvaluateExpressionAsync<CanvasInitializedData>("window.initializedData");
    }

    public static Task CheckCanvasReady(this IPage page, bool expectedValue, int? timeoutMs)
    {
        // The flag is written as a JavaScript boolean literal, so the wait ends only on strict
        // equality with true or false.
        var flag = expectedValue ? "true" : "false";
        return page.WaitForFunctionAsync($"() => window.canvasReady === {flag}",
            new WaitForFunctionOptions { Timeout = timeoutMs });
    }

    public static async Task SetCanvasViewport(this IPage page, double x, double y, double zoom)
    {
        await page.EvaluateFunctionAsync(
            "async (x, y, z) => { await window.setCanvasViewport(x, y, z); }",
            x, y, zoom);
        // Waiting for render here means a screenshot taken right after this call shows the new
        // transform.
        await page.WaitForRender();
    }

    public static Task WaitForRender(this IPage page)
    {
        // Two nested animation frames resolve only after a full frame has passed, so recent DOM
        // changes have been painted.
        return page.EvaluateFunctionAsync(
            "() => new Promise(resolve => requestAnimationFrame(() => requestAnimationFrame(() => resolve(true))))");
    }

    public static Task SetLocalStorageItem(this IPage page, string itemName, string value)
    {
        // The value is inserted unquoted, so callers must pass a JavaScript expression, such as a
        // quoted string literal. It is registered for new documents, so it applies on the next
        // navigation.
        return page.EvaluateExpressionOnNewDocumentAsync($"localStorage.setItem('{itemName}', {value})");
    }
}
