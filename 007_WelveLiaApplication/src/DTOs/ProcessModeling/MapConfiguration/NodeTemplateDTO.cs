/*
 * Node template with optional notation element and level ids, property ids, a child-node flag and
 * a layout type.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record NodeTemplateDTO(
    int Id,
    int? NotationElementId,
    int? LevelId,
    IEnumerable<int> Properties,
    bool IsChildNodesActivated,
    int LayoutType
);
