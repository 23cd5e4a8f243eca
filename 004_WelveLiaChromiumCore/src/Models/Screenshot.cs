/*
 * Describes screenshot jobs: a shared base with token, format, timeout and local-storage
 * overrides, a process-map variant with level and canvas options, and a map variant with a fixed
 * page size. A result pairs its request with data or an error, and success depends only on the
 * error being unset.
 */
using System.Text.Json;

namespace WelveLia.ChromiumCore.Models;

public abstract record ScreenshotRequest
{
    public string JwtToken { get; init; } = string.Empty;
    public ExportFormat Format { get; init; }
    /// <summary>
    /// Given in milliseconds; the default of 60000 is one minute.
    /// </summary>
    public int TimeoutMs { get; init; } = 60000;
    public IReadOnlyDictionary<string, string>? LocalStorageOverrides { get; init; }
}

public sealed record ProcessMapScreenshotRequest : ScreenshotRequest
{
    public required Guid MapId { get; init; }

    public Guid? BranchId { get; init; }

    public bool IncludeChildren { get; set; }

    public int LevelChoose { get; init; } = 1;

    public int? SpecificLevel { get; init; }

    public string? JobId { get; init; }

    public double DeviceScaleFactor { get; init; } = 1.5;

    public JsonElement? FlowSettings { get; init; }

    public JsonElement? PropsOnCanvasConfig { get; init; }
}

/// <summary>A map captured at a fixed page size; the sizes go to the PDF options as they are (PuppeteerSharp reads a bare number as px).</summary>
public sealed record MapScreenshotRequest : ScreenshotRequest
{
    /// <summary>
    /// Defaults come from PdfExportPageSettings.Default, 29.7 by 21 cm, about 841.9 by 595.3 pt.
    /// </summary>
    public double PageWidthPt { get; init; } = PdfExportPageSettings.Default.WidthPt;

    public double PageHeightPt { get; init; } = PdfExportPageSettings.Default.HeightPt;
}

public sealed record ScreenshotResult(
    ScreenshotRequest Request,
    byte[]? Data,
    Exception? Error)
{
    /// <summary>
    /// True whenever Error is null, even if Data is also null.
    /// </summary>
    public bool IsSuccess => Error is null;
}

public sealed class UrlScreenshotOptions
{
    public string Url { get; set; } = string.Empty;

    public ExportFormat Format { get; set; }

    public string JwtToken { get; set; } = string.Empty;

    public int TimeoutMs { get; set; } = 60000;
}
