/*
 * Builds a frozen process snapshot from a BPMN map hierarchy as resolved for a given moment.
 * BuildAsync resolves the hierarchy once and feeds the same result to the flattener, which builds
 * the directly-follows graph, and to the control-flow extractor, whose output is converted into a
 * Petri net. The graph, a manifest of the maps, label anchors, the Petri net and its conversion
 * diagnostics are serialized into one ProcessSnapshot entity. The activity paths are returned
 * beside the entity rather than stored in it.
 */
using System.Text.Json;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence.Entities;
using WelveLia.Mining.Models;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Comparison;

/// <summary>Resolve иерархии → flatten → конвертация в сеть Петри → замороженный снимок.</summary>
public sealed class BpmnSnapshotBuilder
{
    private readonly IProcessMapService _mapService;
    private readonly BpmnGraphFlattener _flattener;
    private readonly BpmnControlFlowExtractor _controlFlowExtractor;
    private readonly BpmnToPetriNetConverter _petriNetConverter;
    private readonly ILogger<BpmnSnapshotBuilder> _logger;

    public BpmnSnapshotBuilder(
        IProcessMapService mapService,
        BpmnGraphFlattener flattener,
        BpmnControlFlowExtractor controlFlowExtractor,
        BpmnToPetriNetConverter petriNetConverter,
        ILogger<BpmnSnapshotBuilder> logger)
    {
        _mapService = mapService;
        _flattener = flattener;
        _controlFlowExtractor = controlFlowExtractor;
        _petriNetConverter = petriNetConverter;
        _logger = logger;
    }

    public async Task<BpmnSnapshotResult> BuildAsync(
        Guid businessProcessId, string label, Guid rootMapId, DateTimeOffset? asOf,
        CancellationToken cancellationToken)
    {
        // Every later step reads this one resolved hierarchy, so the graph, Petri net and manifest
        // describe the same map versions.
        var hierarchy = await _mapService.ResolveHierarchyAsOfAsync(rootMapId, asOf, cancellationToken);
        // Only an empty hierarchy fails here; a non-empty one that lacks the root map still
        // passes, and Flatten then yields an empty graph.
        if (hierarchy.MapsById.Count == 0)
            throw new InvalidOperationException($"Карта {rootMapId} не найдена или недоступна (нет ни опубликованной версии, ни черновика).");

        var flattened = _flattener.Flatten(hierarchy);
        var controlFlow = _controlFlowExtractor.Extract(hierarchy);
        var (petriNet, conversionDiagnostics) = _petriNetConverter.Convert(controlFlow);

        // The manifest records, for each resolved map, the version and publication time actually
        // used, so the snapshot can be traced to concrete map versions.
        var manifest = new HierarchyManifest(
            rootMapId,
            asOf,
            hierarchy.MapsById.Values
                .Select(map => new HierarchyManifestEntry(map.MapId, map.Title, map.ResolvedVersion, map.PublishedAt, map.IsTaskLevel))
                .ToList(),
            hierarchy.IsTruncated);

        _logger.LogInformation(
            "BpmnSnapshot: карта {RootMapId}, {MapCount} карт иерархии, {NodeCount} активностей",
            rootMapId, manifest.Maps.Count, flattened.Dfg.Nodes.Count);

        // Metrics carry the node and edge counts of the flattened graph, with the other two values
        // set to zero.
        var snapshot = new ProcessSnapshot
        {
            Id = Guid.NewGuid(),
            BusinessProcessId = businessProcessId,
            SourceKind = "bpmn-derived",
            Label = label,
            RootMapId = rootMapId,
            DfgJson = JsonSerializer.Serialize(flattened.Dfg),
            MetricsJson = JsonSerializer.Serialize(new SnapshotMetrics(flattened.Dfg.Nodes.Count, flattened.Dfg.Edges.Count, 0, 0)),
            HierarchyManifestJson = JsonSerializer.Serialize(manifest),
            BpmnAnchorsJson = JsonSerializer.Serialize(flattened.ActivityAnchors),
            PetriNetJson = JsonSerializer.Serialize(petriNet),
            ConversionDiagnosticsJson = JsonSerializer.Serialize(conversionDiagnostics),
            IsTruncated = hierarchy.IsTruncated,
            CreatedAt = DateTime.UtcNow,
        };

        // ActivityPaths is not part of the entity; callers get it only from this result.
        return new BpmnSnapshotResult(snapshot, flattened.ActivityPaths);
    }
}

/// <summary>
/// Pairs the built snapshot entity with the label-to-subprocess-path map produced by flattening.
/// </summary>
public sealed record BpmnSnapshotResult(
    ProcessSnapshot Snapshot,
    IReadOnlyDictionary<string, IReadOnlyList<string>> ActivityPaths);
