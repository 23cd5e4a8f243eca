/*
 * Holds the read-only input for ExportMapFactory.Create: map identity and notation, an optional
 * configuration that supplies property templates, and the flat node, callout, connector and
 * per-element property collections that the factory joins by id.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Export;

public readonly struct MapExportContext
{
    public MapExportContext() { }

    public Guid? LinkedNodeId { get; init; }

    public required Guid MapId { get; init; }
    public required Guid BranchId { get; init; }

    public required string MapName { get; init; }
    public required string Notation { get; init; }
    public string? NotationVariant { get; init; }

    public PmmCore.Schema.Configuration? Configuration { get; init; }

    public required IReadOnlyCollection<MapNodeDto> Nodes { get; init; }
    public required IReadOnlyCollection<MapCalloutDto> Callouts { get; init; }
    public required IReadOnlyCollection<MapConnectorDto> Connectors { get; init; }
    /// <summary>
    /// Defaults to empty, so when no properties are supplied every node exports an empty property
    /// list.
    /// </summary>
    public IReadOnlyCollection<ElementProperties> NodesProperties { get; init; }
        = Array.Empty<ElementProperties>();
}
