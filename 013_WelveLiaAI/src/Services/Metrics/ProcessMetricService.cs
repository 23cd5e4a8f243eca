/*
 * Answers metric queries for one business process. QueryAsync validates the spec against the
 * catalog, then takes one of two routes. A graph selection is evaluated directly over traces from
 * the graph analysis service and is never cached. Any other query goes through a two-minute memory
 * cache. On a cache miss, the query runs as compiled SQL against ClickHouse when the compiler
 * accepts it, and falls back to traces built from the event store if that fails.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Metrics;

public sealed class ProcessMetricService : IProcessMetricService
{
    /// <summary>
    /// After two minutes an entry expires, so the next identical query runs against the engine
    /// again.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(2);

    private readonly IOcelEventStore _ocelStore;
    private readonly IMemoryCache _memoryCache;
    private readonly ILogger<ProcessMetricService> _logger;
    /// <summary>
    /// When null, ClickHouse is never used and every uncached query goes through the trace path.
    /// </summary>
    private readonly Func<ClickHouse.Client.ADO.ClickHouseConnection>? _clickHouseConnectionFactory;
    /// <summary>
    /// When null, any spec with a graph selection is rejected with an ArgumentException.
    /// </summary>
    private readonly GraphAnalysisService? _graphAnalysisService;
    /// <summary>
    /// Event limit handed to WindowTraceBuilder on the trace path.
    /// </summary>
    private const int MaxEvents = 5_000_000;

    public ProcessMetricService(
        IOcelEventStore ocelStore,
        IMemoryCache memoryCache,
        ILogger<ProcessMetricService> logger,
        Func<ClickHouse.Client.ADO.ClickHouseConnection>? clickHouseConnectionFactory = null,
        GraphAnalysisService? graphAnalysisService = null)
    {
        _ocelStore = ocelStore;
        _memoryCache = memoryCache;
        _logger = logger;
        _clickHouseConnectionFactory = clickHouseConnectionFactory;
        _graphAnalysisService = graphAnalysisService;
    }

    public async Task<MetricResult> QueryAsync(
        Guid businessProcessId, MetricQuerySpec spec, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(spec);

        var error = ProcessMetricsCatalog.Validate(spec);
        if (error is not null) throw new ArgumentException(error, nameof(spec));

        // This route skips the cache and copies the scope returned by the graph service into the
        // result's provenance.
        if (spec.GraphSelection is not null)
        {
            if (_graphAnalysisService is null)
                throw new ArgumentException("Анализ области графа недоступен");
            var traced = await _graphAnalysisService.LoadAsync(
                businessProcessId, spec, cancellationToken);
            var selected = TraceMetricEvaluator.Evaluate(spec, traced.Traces);
            return selected with { Provenance = selected.Provenance with { Scope = traced.Scope } };
        }

        // The key embeds the whole serialized spec, so specs that differ in any field get separate
        // entries, and the process id keeps processes apart.
        string cacheKey = $"process-metric:{businessProcessId}:{JsonSerializer.Serialize(spec)}";
        // An entry that holds null counts as a miss and is recomputed.
        if (_memoryCache.TryGetValue(cacheKey, out MetricResult? cached) && cached is not null)
            return cached;

        var result = await ExecuteAsync(businessProcessId, spec, cancellationToken);

        _memoryCache.Set(cacheKey, result, CacheTtl);
        return result;
    }

    private async Task<MetricResult> ExecuteAsync(
        Guid businessProcessId, MetricQuerySpec spec, CancellationToken cancellationToken)
    {
        // Cancellation is excluded from the catch, so it propagates instead of silently triggering
        // the trace fallback.
        if (_clickHouseConnectionFactory is not null && ClickHouseMetricCompiler.CanCompile(spec))
        {
            try
            {
                return await ExecuteClickHouseAsync(businessProcessId, spec, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex,
                    "Метрика {Measure} по BP {BusinessProcessId}: ClickHouse-движок отказал — фолбэк на трейсы",
                    spec.Measure, businessProcessId);
            }
        }

        return await ExecuteTracesAsync(businessProcessId, spec, cancellationToken);
    }

    private async Task<MetricResult> ExecuteClickHouseAsync(
        Guid businessProcessId, MetricQuerySpec spec, CancellationToken cancellationToken)
    {
        var compiled = ClickHouseMetricCompiler.Compile(spec, businessProcessId);

        // The null-forgiving operator holds because this method is only reached after ExecuteAsync
        // checked that the factory is not null.
        await using var connection = _clickHouseConnectionFactory!();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = compiled.Sql;
        foreach (var (name, value) in compiled.Parameters)
            command.Parameters.Add(new ClickHouse.Client.ADO.Parameters.ClickHouseDbParameter
            {
                ParameterName = name, Value = value
            });

        var rows = new List<MetricRow>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // A grouped result reads the bucket string at ordinal 0 and the value at ordinal 1. With
        // no dimension, the value sits at ordinal 0 and the bucket is null.
        bool grouped = spec.Dimension != ProcessDimension.None;
        while (await reader.ReadAsync(cancellationToken))
        {
            string? bucket = grouped ? reader.GetString(0) : null;
            object value = reader.GetValue(grouped ? 1 : 0);
            rows.Add(new MetricRow(bucket, Convert.ToDouble(value)));
        }

        return new MetricResult(rows, new MetricProvenance(
            spec, "clickhouse", DateTime.UtcNow, rows.Count));
    }

    private async Task<MetricResult> ExecuteTracesAsync(
        Guid businessProcessId, MetricQuerySpec spec, CancellationToken cancellationToken)
    {
        // Traces cover the spec's time window and object type.
        IReadOnlyList<EventTrace> traces = await WindowTraceBuilder.BuildAsync(
            _ocelStore, businessProcessId, spec.FromUtc, spec.ToUtc, spec.ObjectType,
            MaxEvents, cancellationToken);
        return TraceMetricEvaluator.Evaluate(spec, traces);
    }
}
