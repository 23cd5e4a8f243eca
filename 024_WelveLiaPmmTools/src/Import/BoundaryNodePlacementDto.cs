/*
 * Pairs an exported node with a percent value and an alignment string.
 */
using WelveLia.PmmCore.Schema;

namespace WelveLia.PmmTools.Import;
public record BoundaryNodePlacementDto(ExportNode Node, double Percent, string Align);
