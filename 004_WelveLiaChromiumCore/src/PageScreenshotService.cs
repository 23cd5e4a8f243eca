/*
 * Renders web pages to PNG, JPG or PDF bytes with one shared headless Chromium that is launched on
 * first use. A request either carries a URL directly or goes to the first registered handler that
 * accepts it. That handler builds the URL from the resolved base URL and can prepare the page and
 * report its size. Each capture opens a new tab and can add a bearer token to every request and to
 * localStorage before page scripts run. It then navigates, fails on status 400 or above, captures
 * and closes the tab in every case. Batch calls run requests one after another and record each
 * failure instead of stopping.
 */
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PuppeteerSharp;
using PuppeteerSharp.Media;
using WelveLia.ChromiumCore.Configuration;
using WelveLia.ChromiumCore.Handlers;
using WelveLia.ChromiumCore.Models;
using System.Net.Http;
using System.Text.Json;

namespace WelveLia.ChromiumCore;

public sealed class PageScreenshotService : IPageScreenshotService, IAsyncDisposable
{
    private readonly ChromiumSettings _settings;
    /// <summary>
    /// Copied to a list once; order matters because the first handler whose CanHandle returns true
    /// is used.
    /// </summary>
    private readonly IReadOnlyList<IScreenshotPageHandler> _handlers;
    private readonly IServer _server;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Shared by all captures; relaunched when null or disconnected, and cleared by DisposeAsync.
    /// </summary>
    private IBrowser? _browser;
    /// <summary>
    /// Lets only one caller launch at a time, so concurrent first calls do not start two browsers.
    /// </summary>
    private readonly SemaphoreSlim _browserLock;
    private readonly ILogger<PageScreenshotService> _logger;

    public PageScreenshotService(
        IOptions<ChromiumSettings> settings,
        IEnumerable<IScreenshotPageHandler> handlers,
        IServer server,
        IHttpContextAccessor httpContextAccessor,
        ILogger<PageScreenshotService> logger)
    {
        _settings = settings.Value;
        _handlers = handlers.ToList();
        _server = server;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _browserLock = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Only checks that the configured executable file exists; GetBrowserAsync runs this check on
    /// every call, before reuse or launch.
    /// </summary>
    public bool IsBrowserAvailable() => File.Exists(_settings.ExecutablePath);

    public Task<byte[]> TakeScreenshotAsync(UrlScreenshotOptions options,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(options.Url))
            throw new ArgumentException("URL is required.", nameof(options));

        // Plain URL captures get no overrides, preparation or handler, so the empty-page rule
        // never applies and a PDF falls back to 1920 by 1080 px.
        return TakePageScreenshotCoreAsync(
            options.Url,
            options.JwtToken,
            options.TimeoutMs,
            options.Format,
            null,
            null,
            cancellationToken: cancellationToken);
    }

    public Task<byte[]> TakeScreenshotAsync(ScreenshotRequest request,
        CancellationToken cancellationToken = default)
    {
        // A request that no handler accepts fails here, before any browser work.
        var handler = _handlers.FirstOrDefault(h => h.CanHandle(request))
                      ?? throw new InvalidOperationException(
                          $"No screenshot handler registered for '{request.GetType().Name}'.");

        // Resolved on each call because the result can depend on the HTTP request being served
        // now.
        var url = handler.BuildUrl(request, ResolveBaseUrl());

        return TakePageScreenshotCoreAsync(
            url,
            request.JwtToken,
            request.TimeoutMs,
            request.Format,
            request.LocalStorageOverrides,
            page => handler.PrepareAsync(page, request),
            handler,
            request,
            cancellationToken);
    }

    public async Task<IReadOnlyList<ScreenshotResult>> TakeBatchAsync(
        IEnumerable<ScreenshotRequest> requests,
        int maxConcurrency = 1,
        CancellationToken cancellationToken = default)
    {
        var results = new List<ScreenshotResult>();

        // Requests run one at a time in order. A cancellation raised inside a capture is stored
        // like any other exception, with null bytes, and stops the batch only at the next item's
        // check.
        foreach (var req in requests)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var bytes = await TakeScreenshotAsync(req, cancellationToken);
                results.Add(new ScreenshotResult(req, bytes, null));
            }
            catch (Exception ex)
            {
                results.Add(new ScreenshotResult(req, null, ex));
            }
        }

        return results;
    }

    private async Task<byte[]> TakePageScreenshotCoreAsync(
        string url,
        string jwtToken,
        int timeoutMs,
        ExportFormat format,
        IReadOnlyDictionary<string, string>? localStorageOverrides,
        Func<IPage, Task<(int w, int h)>>? prepareAsync,
        IScreenshotPageHandler? handler = null,
        ScreenshotRequest? request = null,
        CancellationToken cancellationToken = default)
    {
        // Acquired before the try, so a launch failure leaves no tab to close.
        var browser = await GetBrowserAsync(cancellationToken);
        var page = await browser.NewPageAsync();

        try
        {
            string? inputFillScript = null;
            // Auth setup runs only for a non-empty token, which must have a decodable middle
            // segment or DecodeJwtPayload throws.
            if (!string.IsNullOrEmpty(jwtToken))
            {
                var jwtPayload = DecodeJwtPayload(jwtToken);
                // exp and userId are read with ToString, so numeric claims become their JSON text;
                // username uses GetString, which throws if the claim is not a string.
                var tokenExpRaw = jwtPayload.TryGetProperty("exp", out var expElement) ? expElement.ToString() : null;
                var tokenUserIdRaw = jwtPayload.TryGetProperty("userId", out var uidElement) ? uidElement.ToString() : null;
                var tokenUsername = jwtPayload.TryGetProperty("username", out var unElement) ? unElement.GetString() : null;

                // With interception on, each request waits for this handler, which copies the
                // headers, sets Authorization to the bearer token and continues the request,
                // whatever its origin.
                await page.SetRequestInterceptionAsync(true);
                page.Request += async (_, e) =>
                {
                    var next = new Payload
                    {
                        Headers = new Dictionary<string, string>(e.Request.Headers)
                        {
                            ["Authorization"] = $"Bearer {jwtToken}"
                        }
                    };
                    await e.Request.ContinueAsync(next);
                };

                // The token is stored under two key names; handler-supplied pairs are merged last
                // and replace any same-named key.
                var keyMap = new Dictionary<string, string>
                {
                    ["token"] = jwtToken,
                    ["authToken"] = jwtToken
                };
                if (!String.IsNullOrWhiteSpace(tokenExpRaw))
                {
                    keyMap["tokenExp"] = tokenExpRaw;
                    keyMap["authTokenExp"] = tokenExpRaw;
                }
                if (handler is not null && request is not null)
                {
                    var extra = handler.AdditionalAuthLocalStorageAsync(request);
                    foreach (var kv in extra)
                        keyMap[kv.Key] = kv.Value;
                }
                // Registered to run in every new document before its own scripts, so the app finds
                // the keys on first load.
                await page.EvaluateFunctionOnNewDocumentAsync(
                    "(pairs) => { for (const p of pairs) localStorage.setItem(p.k, p.v); }",
                    (object)keyMap.Select(kv => new { k = kv.Key, v = kv.Value }).ToArray());

                // Values are JSON-serialized so they become quoted JavaScript strings; the script
                // sets the userId and username inputs only if those elements exist.
                var localStorageScriptBuilder = new System.Text.StringBuilder();
                if (!String.IsNullOrWhiteSpace(tokenUserIdRaw))
                {
                    localStorageScriptBuilder.Append(
                        $"var el = document.getElementById('userId_input');" +
                        $"if (el) {{ el.value = {JsonSerializer.Serialize(tokenUserIdRaw)}; }}");
                }
                if (!String.IsNullOrWhiteSpace(tokenUsername))
                {
                    if (localStorageScriptBuilder.Length > 0) localStorageScriptBuilder.Append("; ");
                    localStorageScriptBuilder.Append(
                        $"var el2 = document.getElementById('username_input');" +
                        $"if (el2) {{ el2.value = {JsonSerializer.Serialize(tokenUsername)}; }}");
                }
                if (localStorageScriptBuilder.Length > 0)
                    inputFillScript = localStorageScriptBuilder.ToString();
            }

            // Applied to every new document like the auth keys, whether or not a token was given.
            if (localStorageOverrides is { Count: > 0 })
            {
                await page.EvaluateFunctionOnNewDocumentAsync(
                    "(pairs) => { for (const p of pairs) localStorage.setItem(p.k, p.v); }",
                    (object)localStorageOverrides.Select(kv => new { k = kv.Key, v = kv.Value }).ToArray());
            }

            // Networkidle0 waits until no network connections remain; timeoutMs bounds the whole
            // navigation.
            var response = await page.GoToAsync(url, new NavigationOptions
            {
                WaitUntil = [WaitUntilNavigation.Networkidle0],
                Timeout = timeoutMs
            });

            // A null response skips the check. A status of 400 or above throws with at most 1024
            // body characters plus "...", and a body that cannot be read is left empty.
            if (response is { Status: >= System.Net.HttpStatusCode.BadRequest })
            {
                var body = "";
                try
                {
                    body = await response.TextAsync();
                    if (body.Length > 1024)
                        body = body[..1024] + "...";
                }
                catch
                {
                }

                throw new HttpRequestException(
                    $"Screenshot target returned {(int)response.Status} {response.StatusText} for '{url}'. Body: {body}",
                    null,
                    response.Status);
            }

            // Runs after navigation because the inputs exist only in the loaded document.
            if (inputFillScript is not null)
                await page.EvaluateExpressionAsync(inputFillScript);

            // Map requests skip the preparation step and use their own page size in points with
            // fixed margins; JPG is rejected here.
            if (request is MapScreenshotRequest mapReq && handler is not null)
            {
                var resultsFetching = mapReq.Format switch
                {
                    ExportFormat.PNG =>
                        await page.ScreenshotDataAsync(new ScreenshotOptions
                        {
                            FullPage = true,
                            Type = ScreenshotType.Png
                        }),
                    ExportFormat.PDF =>
                        await page.PdfDataAsync(new PdfOptions
                        {
                            Width = mapReq.PageWidthPt,
                            Height = mapReq.PageHeightPt,
                            PrintBackground = true,
                            MarginOptions = new MarginOptions
                            {
                                Top = 20,
                                Bottom = 60,
                                Left = 20,
                                Right = 20
                            },
                        }),
                    _ => throw new ArgumentOutOfRangeException(nameof(format), format, null)
                };

                return resultsFetching;
            }

            // Runs after navigation and returns the content size. A zero or negative side falls
            // back to 1920 or 1080 px; a handler's (0, 0) is an empty page, which gives no bytes.
            var prepared = prepareAsync is null ? default : await prepareAsync(page);
            if (handler is not null && prepared == (0, 0))
                return [];

            // Images cover the full scrollable page. A PDF uses the prepared size in CSS pixels
            // with no margins; for example, (2400, 0) gives 2400px by 1080px.
            return format switch
            {
                ExportFormat.PNG or ExportFormat.JPG =>
                    await page.ScreenshotDataAsync(new ScreenshotOptions
                    {
                        FullPage = true,
                        Type = format == ExportFormat.PNG ? ScreenshotType.Png : ScreenshotType.Jpeg
                    }),
                ExportFormat.PDF => await page.PdfDataAsync(new PdfOptions
                {
                    Width = prepared.w > 0 ? $"{prepared.w}px" : "1920px",
                    Height = prepared.h > 0 ? $"{prepared.h}px" : "1080px",
                    PrintBackground = true,
                    MarginOptions = new MarginOptions
                        { Top = 0, Bottom = 0, Left = 0, Right = 0, }
                }),
                _ => throw new ArgumentOutOfRangeException(nameof(format), format, null)
            };
        }
        finally
        {
            // Runs on success and on every failure, so tabs do not pile up in the shared browser.
            await page.CloseAsync();
        }
    }

    /// <summary>
    /// The request origin is scheme plus Host header, or null outside a request or without a host;
    /// without the addresses feature the list is empty.
    /// </summary>
    private string? ResolveBaseUrl()
    {
        var req = _httpContextAccessor.HttpContext?.Request;
        var requestBaseUrl = req is null || !req.Host.HasValue
            ? null
            : $"{req.Scheme}://{req.Host}";
        var serverAddresses = _server.Features.Get<IServerAddressesFeature>()?.Addresses.ToList()
                              ?? [];

        return ChromiumBaseUrlResolver.Resolve(
            _settings.BaseUrl,
            serverAddresses,
            requestBaseUrl);
    }

    private async Task<IBrowser> GetBrowserAsync(CancellationToken cancellationToken = default)
    {
        if (!IsBrowserAvailable())
            throw new InvalidOperationException(
                $"Chromium executable not found at path: {_settings.ExecutablePath}");

        // Double-checked: the fast path skips the lock, and the check repeats inside it because
        // another caller may have launched in the meantime.
        if (_browser is { IsConnected: true })
            return _browser;

        await _browserLock.WaitAsync(cancellationToken);
        try
        {
            if (_browser is { IsConnected: true })
                return _browser;

            // Certificate errors are accepted only when IgnoreHttpsErrors is set; the launch
            // itself times out after 30 seconds.
            var launchOptions = new LaunchOptions
            {
                Timeout = 30000,
                ExecutablePath = _settings.ExecutablePath,
                Browser = SupportedBrowser.Chromium,
                AcceptInsecureCerts = _settings.IgnoreHttpsErrors,
                Args =
                [
                    "--no-sandbox",
                    "--disable-gpu",
                    "--disable-dev-shm-usage",
                    "--font-render-hinting=none",
                    "--headless=new",
                    "--hide-scrollbars",
                    "--mute-audio",

                    "--disable-background-timer-throttling",
                    "--disable-backgrounding-occluded-windows",
                    "--disable-renderer-backgrounding"
                ]
            };

            _browser = await Puppeteer.LaunchAsync(launchOptions);
        }
        finally
        {
            _browserLock.Release();
        }

        return _browser;
    }

    /// <summary>
    /// Closes the shared browser if one exists, then disposes the lock.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_browser is not null)
        {
            await _browser.CloseAsync();
            _browser = null;
        }

        _browserLock.Dispose();
    }

    /// <summary>
    /// Reads the second dot-separated segment, so a token without a dot throws. Base64url
    /// characters are mapped to base64 and padding restored; a 22-character segment gets "==" to
    /// reach 24, and a remainder of 1 gets no padding and fails decoding.
    /// </summary>
    private static JsonElement DecodeJwtPayload(string token)
    {
        var payload = token.Split('.')[1];

        payload = payload.Replace('-', '+').Replace('_', '/');
        switch (payload.Length % 4)
        {
            case 2: payload += "=="; break;
            case 3: payload += "="; break;
        }

        return JsonSerializer.Deserialize<JsonElement>(
            System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
    }
}
