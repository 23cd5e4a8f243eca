namespace WelveLia.ChromiumCore.Configuration;

/// <summary>Configuration settings for the Chromium/Puppeteer screenshot engine.</summary>
public sealed record ChromiumSettings
{
    /// <summary>
    /// Configuration section key. Defaults apply when a value is absent: 180_000 ms is three
    /// minutes.
    /// </summary>
    public const string SectionName = "Chromium";

    /// <summary>Path to the Chrome/Chromium executable.</summary>
    public string ExecutablePath { get; init; } = string.Empty;

    /// <summary>Base URL of the app to capture (e.g. http://localhost:7001).</summary>
    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>Maximum number of Chromium browser pages open concurrently.</summary>
    public int MaxConcurrentPages { get; init; } = 4;

    /// <summary>Timeout in milliseconds for a single screenshot operation.</summary>
    public int ScreenshotTimeoutMs { get; init; } = 180_000;

    /// <summary>DPI value embedded in exported map images.</summary>
    public int ExportMapDpi { get; init; } = 300;

    /// <summary>Whether to ignore HTTPS certificate errors in Chromium.</summary>
    public bool IgnoreHttpsErrors { get; init; }
}
