/*
 * Notation-specific factory, identified by a notation name, that builds export maps, link nodes
 * and default node sizes for shapes.
 */
using WelveLia.Shared.Constants;
using WelveLia.PmmCore.Schema;
using WelveLia.VisioTools.Schema.Base;
using System.Collections.Generic;

namespace WelveLia.VisioTools.MapNotations
{
    public interface INotationFactory
    {
        string Notation { get; }
        ExportMap CreateDefaultMap();
        /// <summary>
        /// Assembles a map from nodes and connectors that are already built, under the given parent
        /// node id.
        /// </summary>
        ExportMap CreateMap(
            string name,
            string parentNodeId,
            List<ExportNode> nodes,
            List<ExportConnector> connectors);
        ExportNode CreateLinkNode(string text);
        (int width, int height) GetDefaultNodeSize(Shape shape);
    }
}
