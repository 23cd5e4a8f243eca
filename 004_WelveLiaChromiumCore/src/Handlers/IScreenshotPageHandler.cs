using WelveLia.ChromiumCore.Models;
using PuppeteerSharp;

namespace WelveLia.ChromiumCore.Handlers;

/// <summary>
/// Strategy for how a screenshot request should be captured.
/// Implement this interface to add support for new screenshot request types.
/// </summary>
public interface IScreenshotPageHandler
{
    /// <summary>Returns true if this handler supports the given request type.</summary>
    bool CanHandle(ScreenshotRequest request);

    /// <summary>Builds the URL to navigate for this request.</summary>
    string BuildUrl(ScreenshotRequest request, string baseAppUrl);

    /// <summary>
    /// Prepares the page (hides excluded elements, sizes viewport, fits view).
    /// Returns the physical bitmap dimensions to capture, or (0, 0) to skip (empty map).
    /// </summary>
    Task<(int PhysicalWidth, int PhysicalHeight)> PrepareAsync(IPage page, ScreenshotRequest request);

    /// <summary>
    /// Optional tiled screenshot capture for oversized pages.
    /// Returns encoded image bytes, or null to fall through to single-shot capture.
    /// </summary>
    Task<byte[]?> TryTiledScreenshotAsync(IPage page, ScreenshotRequest request,
        int totalPhysWidth, int totalPhysHeight, CancellationToken cancellationToken) => Task.FromResult<byte[]?>(null);

    /// <summary>Extra localStorage keys set with the auth token; they replace same-named keys.</summary>
    IReadOnlyDictionary<string, string> AdditionalAuthLocalStorageAsync(ScreenshotRequest request) => new Dictionary<string, string>();
}
