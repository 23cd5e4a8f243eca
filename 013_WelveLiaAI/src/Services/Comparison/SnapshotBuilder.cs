/*
 * Builds a ProcessSnapshot from traces already read by the caller. It mines a directly-follows
 * graph through the mining service, derives summary metrics from that graph's nodes and edges, and
 * extracts variants. All three results are serialized into the snapshot's JSON fields. An empty
 * trace list skips both mining calls and yields an empty graph, zero metrics and no variants.
 */
using System.Text.Json;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Comparison;

/// <summary>
/// Превращает трейсы и метаданные окна в запись <see cref="ProcessSnapshot"/>
/// с уже сериализованными JSON-полями. Не знает про источник — решение «где
/// брать трейсы» принимает вызывающий код.
/// </summary>
public sealed class SnapshotBuilder
{
    private readonly IMiningDiscoveryService _miningService;
    private readonly VariantExtractor _variantExtractor;

    public SnapshotBuilder(IMiningDiscoveryService miningService, VariantExtractor variantExtractor)
    {
        _miningService = miningService;
        _variantExtractor = variantExtractor;
    }

    /// <summary>
    /// Строит снапшот из готовых трейсов. <paramref name="label"/> — метка
    /// источника (имя лога, период «после»). Для пустого лога возвращает
    /// снапшот с нулевыми метриками, а не падает.
    /// </summary>
    public ProcessSnapshot BuildFromTraces(
        Guid businessProcessId,
        string label,
        string sourceKind,
        IReadOnlyList<EventTrace> traces,
        bool isTruncated,
        DateTime? windowFrom,
        DateTime? windowTo,
        Guid? runId)
    {
        // Skipping BuildDfg for zero traces yields a graph with no nodes or edges, so
        // ComputeMetrics then returns all zeros.
        DirectlyFollowsGraph dfg = traces.Count > 0
            ? _miningService.BuildDfg(traces, new DfgOptions(null, null))
            : new DirectlyFollowsGraph([], []);

        SnapshotMetrics metrics = ComputeMetrics(dfg);

        // Only the activity sequence and case count of each extracted variant are kept for
        // serialization.
        List<SnapshotVariant> variants = traces.Count > 0
            ? _variantExtractor.Extract(traces)
                .Select(variant => new SnapshotVariant(variant.ActivitySequence, variant.CaseCount))
                .ToList()
            : [];

        return new ProcessSnapshot
        {
            Id = Guid.NewGuid(),
            BusinessProcessId = businessProcessId,
            SourceKind = sourceKind,
            Label = label,
            WindowFrom = windowFrom,
            WindowTo = windowTo,
            RunId = runId,
            DfgJson = JsonSerializer.Serialize(dfg),
            MetricsJson = JsonSerializer.Serialize(metrics),
            VariantsJson = JsonSerializer.Serialize(variants),
            IsTruncated = isTruncated,
            CreatedAt = DateTime.UtcNow
        };
    }

    private static SnapshotMetrics ComputeMetrics(DirectlyFollowsGraph dfg)
    {
        // Sums node frequencies across activities, so the total counts activity occurrences in the
        // graph.
        int totalOccurrences = dfg.Nodes.Sum(node => node.Frequency);
        // The guard avoids Average throwing on an empty node list. The mean is unweighted: nodes
        // averaging 2 and 4 minutes give 3, whatever their frequencies.
        double avgDurationMinutes = dfg.Nodes.Count > 0
            ? dfg.Nodes.Average(node => node.AvgDuration.TotalMinutes)
            : 0;

        return new SnapshotMetrics(
            NodeCount: dfg.Nodes.Count,
            EdgeCount: dfg.Edges.Count,
            TotalEventFrequency: totalOccurrences,
            AvgActivityDurationMinutes: avgDurationMinutes);
    }
}
