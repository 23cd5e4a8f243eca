/*
 * Keeps a local cache of resolved feature flags in step with a remote flag service. The fetcher
 * sends a conditional GET with an API key and the cached ETag, stores new flags and the project id
 * in the shared cache, and logs any failure, so the last cached flags stay in use. The poller
 * refreshes on an interval. The live connection refreshes once at start, on every
 * featureFlagsChanged message and after each reconnect. Both services stop at once if the options
 * fail IsConfigured at startup.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Common;

namespace WelveLia.Infrastructure.FeatureFlags;

public sealed class QcpFeatureFlagsFetcher
{
    public const string HttpClientName = "qcp-feature-flags";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<QcpFeatureFlagsOptions> _options;
    private readonly QcpFeatureFlagsCache _cache;
    private readonly ILogger<QcpFeatureFlagsFetcher> _logger;

    public QcpFeatureFlagsFetcher(IHttpClientFactory httpClientFactory, IOptionsMonitor<QcpFeatureFlagsOptions> options, QcpFeatureFlagsCache cache, ILogger<QcpFeatureFlagsFetcher> logger)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        _cache = cache;
        _logger = logger;
    }

    public QcpFeatureFlagsOptions Options => _options.CurrentValue;

    /// <summary>
    /// Rereads the options on each call and returns quietly when unconfigured. Any exception,
    /// including cancellation, is logged and swallowed, so callers never see a failure and the
    /// cache is not touched.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct)
    {
        var opt = _options.CurrentValue;
        if (!IsConfigured(opt)) return;

        try
        {
            await FetchAsync(opt, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "QCP feature flags refresh failed; keeping last-known-good");
        }
    }

    private async Task FetchAsync(QcpFeatureFlagsOptions opt, CancellationToken ct)
    {
        // Environment and consumer are escaped for the query string, and a trailing slash on
        // BaseUrl is trimmed so the path has no double slash.
        var url = $"{opt.BaseUrl.TrimEnd('/')}/api/feature-flags/resolved" +
                  $"?environment={Uri.EscapeDataString(opt.Environment)}&consumer={Uri.EscapeDataString(opt.Consumer)}";

        var client = _httpClientFactory.CreateClient(HttpClientName);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("X-Api-Key", opt.ApiKey);
        // Sending the cached ETag lets the service answer 304 when nothing has changed; that case
        // returns below and leaves the cache as it is.
        if (!string.IsNullOrEmpty(_cache.ETag))
            request.Headers.TryAddWithoutValidation("If-None-Match", _cache.ETag);

        using var response = await client.SendAsync(request, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            return;

        response.EnsureSuccessStatusCode();
        var dto = await response.Content.ReadFromJsonAsync<ResolvedFlagsDto>(cancellationToken: ct);
        // A body with no flags is ignored rather than clearing the cache. Otherwise the flags, the
        // project id and the new ETag (null if absent) are stored together.
        if (dto?.Flags == null) return;
        _cache.Set(dto.ProjectId, dto.Flags, response.Headers.ETag?.Tag);
    }

    /// <summary>
    /// All five must hold: the enabled switch, base URL, API key, environment and consumer, because
    /// each one goes into the request.
    /// </summary>
    public static bool IsConfigured(QcpFeatureFlagsOptions opt) =>
        opt.Enabled && !string.IsNullOrWhiteSpace(opt.BaseUrl)
                    && !string.IsNullOrWhiteSpace(opt.ApiKey)
                    && !string.IsNullOrWhiteSpace(opt.Environment)
                    && !string.IsNullOrWhiteSpace(opt.Consumer);
}

public sealed class QcpFeatureFlagsPoller : BackgroundService
{
    private readonly QcpFeatureFlagsFetcher _fetcher;
    private readonly IOptionsMonitor<QcpFeatureFlagsOptions> _options;
    private readonly ILogger<QcpFeatureFlagsPoller> _logger;

    public QcpFeatureFlagsPoller(QcpFeatureFlagsFetcher fetcher, IOptionsMonitor<QcpFeatureFlagsOptions> options, ILogger<QcpFeatureFlagsPoller> logger)
    {
        _fetcher = fetcher;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Options are read only once here, so enabling flags later needs a restart. The poll interval
    /// below is reread on every round.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opt = _options.CurrentValue;
        if (!QcpFeatureFlagsFetcher.IsConfigured(opt))
        {
            _logger.LogInformation("QCP feature flags disabled — using local config only");
            return;
        }

        _logger.LogInformation("QCP feature flags enabled: env={Environment} consumer={Consumer} interval={Interval}s",
            opt.Environment, opt.Consumer, opt.PollIntervalSeconds);

        while (!stoppingToken.IsCancellationRequested)
        {
            await _fetcher.RefreshAsync(stoppingToken);
            // The interval has a floor of 15 seconds: a setting of 5 or 0 still waits 15s, while
            // 60 waits 60s.
            var interval = TimeSpan.FromSeconds(Math.Max(15, _options.CurrentValue.PollIntervalSeconds));
            await Task.Delay(interval, stoppingToken);
        }
    }
}

public sealed class QcpFeatureFlagsLiveConnection : BackgroundService
{
    private readonly QcpFeatureFlagsFetcher _fetcher;
    private readonly IOptionsMonitor<QcpFeatureFlagsOptions> _options;
    private readonly QcpFeatureFlagsCache _cache;
    private readonly ILogger<QcpFeatureFlagsLiveConnection> _logger;

    public QcpFeatureFlagsLiveConnection(QcpFeatureFlagsFetcher fetcher, IOptionsMonitor<QcpFeatureFlagsOptions> options, QcpFeatureFlagsCache cache, ILogger<QcpFeatureFlagsLiveConnection> logger)
    {
        _fetcher = fetcher;
        _options = options;
        _cache = cache;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var opt = _options.CurrentValue;
        if (!QcpFeatureFlagsFetcher.IsConfigured(opt)) return;

        var connection = new HubConnectionBuilder()
            .WithUrl(opt.BaseUrl.TrimEnd('/') + "/hubs/qcp", o => o.Headers.Add("X-Api-Key", opt.ApiKey))
            .WithAutomaticReconnect()
            .Build();

        // A change notice carries no data; it only triggers a full refresh.
        connection.On("featureFlagsChanged", () => _fetcher.RefreshAsync(stoppingToken));

        // Flags may have changed while the connection was down, so they are refreshed first, and
        // JoinFlags is sent again on the new connection.
        connection.Reconnected += async _ =>
        {
            try
            {
                await _fetcher.RefreshAsync(stoppingToken);
                await JoinAsync(connection, opt, stoppingToken);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "QCP live reconnect handler failed"); }
        };

        // Repeats the refresh, start and join every 30 seconds until one attempt succeeds or the
        // host stops. The state check keeps a retry from starting a connection that an earlier
        // attempt already started.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _fetcher.RefreshAsync(stoppingToken);
                if (connection.State == HubConnectionState.Disconnected)
                    await connection.StartAsync(stoppingToken);
                await JoinAsync(connection, opt, stoppingToken);
                _logger.LogInformation("QCP feature flags live connection established");
                break;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "QCP live connection failed, retrying in 30s");
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
            }
        }

        // Once connected, the loop ends and this wait keeps the hub open until shutdown; the
        // connection is then disposed.
        try { await Task.Delay(Timeout.Infinite, stoppingToken); }
        catch (OperationCanceledException) { }

        await connection.DisposeAsync();
    }

    private async Task JoinAsync(HubConnection connection, QcpFeatureFlagsOptions opt, CancellationToken ct)
    {
        // The join needs a project id; while the cache has none, the call is skipped and no error
        // is raised.
        if (_cache.ProjectId is int projectId)
            await connection.InvokeAsync("JoinFlags", projectId, opt.Environment, ct);
    }
}

/// <summary>
/// Response body: the project id plus a map from each flag name to its on/off value.
/// </summary>
public sealed record ResolvedFlagsDto(int ProjectId, Dictionary<string, bool> Flags);
