/*
 * Init-only record for one map branch's canvas. Nodes and Connectors start as empty lists and are
 * null only if a caller sets them so.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.ApiControllers.ProcessModeling.Tree;

public record MapCanvasDto
{
    public Guid MapId { get; init; }
    public Guid BranchId { get; init; }
    public List<CanvasNodeDto> Nodes { get; init; } = [];
    public List<CanvasConnectorDto> Connectors { get; init; } = [];
    public DateTimeOffset LastUpdatedAt { get; init; }
    public string? MapTitle { get; init; }
}
