using WelveLia.ChromiumCore.Models;

namespace WelveLia.ChromiumCore;

/// <summary>
/// Navigates to a given URL inside a Chromium browser and takes a screenshot or PDF.
/// The URL is hosted by the same Razor Pages application.
/// </summary>
public interface IPageScreenshotService
{
    /// <summary>Returns true when the screenshot service is ready to accept requests.</summary>
    bool IsBrowserAvailable();

    /// <summary>Takes a screenshot for the given request and returns the image as bytes.</summary>
    Task<byte[]> TakeScreenshotAsync(ScreenshotRequest request, CancellationToken cancellationToken = default);

    /// <summary>Takes multiple screenshots concurrently, respecting the concurrency limit.</summary>
    Task<IReadOnlyList<ScreenshotResult>> TakeBatchAsync(
        IEnumerable<ScreenshotRequest> requests,
        int maxConcurrency = 4,
        CancellationToken cancellationToken = default);
}
