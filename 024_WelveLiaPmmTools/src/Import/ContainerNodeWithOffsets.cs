/*
 * Groups a container node, its four edge offsets and a list of nodes.
 */
using WelveLia.PmmCore.Schema;

namespace WelveLia.PmmTools.Import;
public record ContainerNodeWithOffsets(
    ExportNode Container,
    double LeftOffset,
    double RightOffset,
    double TopOffset,
    double BottomOffset,
    List<ExportNode> Nodes);
