/*
 * Turns a .vsdx stream into a PSImportModel. It reads the package parts with System.IO.Packaging
 * and XmlSerializer, then copies text, size, character style, colours and connector geometry from
 * each master onto instance shapes that lack them. Next it builds one ExportMap per imported page
 * from shapes whose MasterId appears in the comparison table, folding groups, nested artefacts,
 * swimlanes, callouts and boundary events into a parent/child node tree. Finally it replaces node
 * ids with GUIDs, autoscales each page's nodes and rescales the font sizes recorded in
 * _sourceFontSizes. It then refits orthogonal connector routes to the moved nodes, and each step
 * reads what the one before it wrote.
 */
using WelveLia.PmmTools.Import;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Helpers;
using WelveLia.Shared.Models;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Packaging;
using System.Xml.Schema;
using System.Xml.Serialization;
using WelveLia.PmmCore;
using WelveLia.PmmCore.Schema;
using WelveLia.VisioTools.Helpers;
using WelveLia.VisioTools.MapNotations;
using WelveLia.VisioTools.Schema;
using WelveLia.VisioTools.Schema.Base;
using WelveLia.VisioTools.Schema.Master;
using WelveLia.VisioTools.Schema.Page;
using WelveLia.VisioTools.VisioConstants.Enums;

namespace WelveLia.VisioTools
{
    /// <summary>
    /// Per-call state lives only in _sourceFontSizes, which GetImportModel clears before anything
    /// else, so the font scaling of one call only sees sizes recorded while building that call's
    /// nodes and connectors.
    /// </summary>
    public class PSModelFromVisioImport : IImport
    {
        /// <summary>
        /// Maps a master id to the base notation type a shape of that master becomes. Shapes whose
        /// MasterId is not a key are never turned into nodes or connectors themselves, though their
        /// nested shapes are still searched; a null table makes GetImportModel return an empty
        /// model.
        /// </summary>
        private readonly Dictionary<int, string> _comparisons;
        private readonly INotationFactory _notationFactory;
        private readonly IShapeTypeAssigner _shapeTypeAssigner;
        private readonly IShapeMarkerAssigner _shapeMarkerAssigner;
        private readonly IConnectorTypeResolver _connectorTypeResolver;
        /// <summary>
        /// Keys are node Style objects and ExportConnector instances, values are the raw character
        /// Size cell read while building them. ScaleSourceFontSizes later multiplies these by the
        /// page scale. Reference keys keep one entry per object even when two objects would compare
        /// equal by content.
        /// </summary>
        private readonly Dictionary<object, double> _sourceFontSizes;
        /// <summary>
        /// Lower bound applied after multiplying a recorded size by the page scale.
        /// </summary>
        private const int MinFontSize = 8;
        /// <summary>
        /// Upper bound for the same scaled font size, so a large source size times a large scale
        /// cannot exceed 128.
        /// </summary>
        private const int MaxFontSize = 128;
        /// <summary>
        /// NameU that marks the preferred body sub-shape of a master, compared ignoring case in
        /// FindMasterBodyShape.
        /// </summary>
        private const string MainShapeName = "MainShape";
        /// <summary>
        /// Shape Type that FindMasterBodyShape skips when it falls back to the largest shape with
        /// geometry.
        /// </summary>
        private const string GroupShapeType = "Group";
        /// <summary>
        /// Largest allowed gap, per axis and in page units, between the last computed connector
        /// vertex and the connector's EndX/EndY cells before the route is discarded.
        /// </summary>
        private const double ConnectorEndTolerance = 1.0d;

        /// <summary>
        /// Only stores the collaborators; the comparison dictionary is kept by reference and read
        /// again by every CreateExportMap and FlattenGroupShapeToExportNodes call.
        /// </summary>
        public PSModelFromVisioImport(
            Dictionary<int, string> comparisions,
            INotationFactory notationFactory,
            IShapeTypeAssigner shapeTypeAssigner,
            IShapeMarkerAssigner shapeMarkerAssigner,
            IConnectorTypeResolver connectorTypeResolver)
        {
            _comparisons = comparisions;
            _notationFactory = notationFactory;
            _shapeTypeAssigner = shapeTypeAssigner;
            _shapeMarkerAssigner = shapeMarkerAssigner;
            _connectorTypeResolver = connectorTypeResolver;
            _sourceFontSizes = new Dictionary<object, double>(ReferenceEqualityComparer.Instance);
        }

        /// <summary>
        /// Wires the DefaultBmpnNotation factory and assigners together; the same comparisons
        /// dictionary goes both to the importer and to the connector type resolver, so both
        /// classify masters from one table.
        /// </summary>
        public static PSModelFromVisioImport CreateBpmnImporter(Dictionary<int, string> comparisons)
        {
            return new PSModelFromVisioImport(
                comparisons,
                new MapNotations.DefaultBmpnNotation.BpmnNotationFactory(),
                new MapNotations.DefaultBmpnNotation.BpmnShapeTypeAssigner(),
                new MapNotations.DefaultBmpnNotation.BpmnShapeMarkerAssigner(),
                new MapNotations.Common.DefaultConnectorTypeResolver(comparisons)
            );
        }

        /// <summary>
        /// With importAllPages false, or with a single page, only the page with the lowest
        /// PageNumber is imported under the Guid.Empty key. Otherwise an overview map holding link
        /// nodes sits under Guid.Empty, and every page gets its own map.
        /// </summary>
        public PSImportModel GetImportModel(Stream data, bool importAllPages = false)
        {
            // Returns before the stream is read at all.
            if (_comparisons == null)
            {
                return new PSImportModel();
            }

            // Cleared first because CreateMaps, through CreateNodeStyle and ApplyConnectorStyle,
            // fills it again for this import.
            _sourceFontSizes.Clear();

            // Throws a wrapping Exception if any part cannot be read, so no map is built from a
            // half-read package.
            var vsdxPackage = DeserializeVsdxPackage(data);
            // Must run before CreateMaps, which reads the Text, Cells and Sections this step
            // copies in from masters.
            InitializeShapesProperties(vsdxPackage);
            var maps = CreateMaps(vsdxPackage, importAllPages);
            // The inner dictionaries are keyed by node ids as they are now, before RedefineIds
            // replaces them; later code that needs current ids rekeys by node.Id.
            var allNodesOnMap = GetAllNodesOnMaps(maps);

            // The flag is true only when CreateMaps took its multi-page branch, which lets
            // RedefineIds leave the overview map's link node ids untouched.
            RedefineIds(maps, importAllPages && vsdxPackage.Pages.Count != 1);

            // Centres are captured before ScaleMaps changes X, Y, Width and Height, and they use
            // each node's stored X and Y as they are.
            var centersBeforeScaling = GetNodeCenters(allNodesOnMap);
            ScaleMaps(allNodesOnMap, maps);
            // Runs last because it compares node positions after scaling with the centres taken
            // before, and places waypoints on the scaled anchor points.
            ScaleConnectorWaypoints(maps, allNodesOnMap, centersBeforeScaling);
            return
                new PSImportModel
                {
                    Configuration = new Configuration(),
                    Maps = maps.Select(x => x.Value).ToList()
                };
        }

        /// <summary>
        /// First fixes ParentId on every node tree, then scales each page's nodes and the font
        /// sizes of that page's nodes and connectors by one factor per page.
        /// </summary>
        private void ScaleMaps(Dictionary<string, Dictionary<string, ExportNode>> allNodesOnMap, Dictionary<string, ExportMap> maps)
        {
            foreach (var map in maps)
            {
                var rootNodes = map.Value.Nodes;
                // Rewrites ParentId on every node, giving roots null and each child its parent's
                // current id; after RedefineIds the children still carry the old ids until this
                // runs.
                rootNodes.ForEach(SetParentIds);
            }

            foreach (var keyValue in allNodesOnMap)
            {
                var onPageNodes = keyValue.Value.Values.ToList();
                // The factor is read before ScaleNodes changes the nodes, so fonts are scaled by
                // the factor computed from the nodes as they were.
                var scale = Autoscaling.GetUniformScale(_notationFactory.Notation, onPageNodes);
                Autoscaling.ScaleNodes(_notationFactory.Notation, onPageNodes, true);
                // A page key with no map, or a map whose Connectors is null, yields an empty list,
                // so only node fonts are scaled for it.
                var exportConnectors = maps.TryGetValue(keyValue.Key, out var exportMap)
                    ? exportMap.Connectors ?? new List<ExportConnector>()
                    : new List<ExportConnector>();
                ScaleSourceFontSizes(onPageNodes, exportConnectors, scale);
            }
        }

        private void ScaleSourceFontSizes(List<ExportNode> nodes, List<ExportConnector> connectors, double scale)
        {
            // Rounds to the nearest integer, with midpoint values going to the even number, then
            // clamps to 8..128. For example a size of 11 at scale 1.5 gives 16.5, which rounds to
            // 16; a size of 3 at scale 1 gives 3, which is raised to 8.
            int Scaled(double fontSize) => System.Math.Clamp((int)System.Math.Round(fontSize * scale), MinFontSize, MaxFontSize);

            foreach (var node in nodes)
            {
                // Styles without a recorded size keep whatever FontSize they already have.
                if (_sourceFontSizes.TryGetValue(node.Style, out var sourceFontSize))
                    node.Style.FontSize = Scaled(sourceFontSize);
            }

            foreach (var connector in connectors)
            {
                if (_sourceFontSizes.TryGetValue(connector, out var sourceFontSize))
                    connector.FontSize = Scaled(sourceFontSize);
            }
        }

        /// <summary>
        /// Walks the tree breadth-first with a queue, pairing each node with its parent's id; the
        /// root always gets null, and a node with null Children ends its branch.
        /// </summary>
        private static void SetParentIds(ExportNode rootNode)
        {
            if (rootNode == null)
            {
                throw new ArgumentNullException(nameof(rootNode));
            }

            var queue = new Queue<(ExportNode node, string parentId)>();
            queue.Enqueue((rootNode, null));

            while (queue.Count > 0)
            {
                var (currentNode, currentParentId) = queue.Dequeue();

                currentNode.ParentId = currentParentId;

                if (currentNode.Children != null)
                {
                    foreach (var child in currentNode.Children)
                    {
                        queue.Enqueue((child, currentNode.Id));
                    }
                }
            }
        }

        /// <summary>
        /// Flattens each map's node forest, children included, into one id-to-node dictionary per
        /// page key. Two nodes with the same id on one page make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, Dictionary<string, ExportNode>> GetAllNodesOnMaps(Dictionary<string, ExportMap> maps)
        {
            return maps.ToDictionary(
                map => map.Key,
                map => map.Value.Nodes
                    .Flatten(node => node.Children ?? new List<ExportNode>())
                    .ToDictionary(node => node.Id, node => node)
            );
        }

        /// <summary>
        /// The centre is the top-left X and Y plus half the width and height. For example X 10, Y
        /// 20, Width 100, Height 40 gives (60, 40).
        /// </summary>
        private static Dictionary<string, Dictionary<string, PointD>> GetNodeCenters(
            Dictionary<string, Dictionary<string, ExportNode>> allNodesOnMap)
        {
            return allNodesOnMap.ToDictionary(
                map => map.Key,
                map => map.Value.ToDictionary(
                    node => node.Key,
                    node => new PointD(node.Value.X + node.Value.Width / 2d, node.Value.Y + node.Value.Height / 2d)));
        }

        /// <summary>
        /// Refits stored orthogonal routes to the scaled nodes. Routes with fewer than three points
        /// are left as they are. A route whose end node is not on its page loses its waypoints, and
        /// a route that cannot stay orthogonal becomes null.
        /// </summary>
        private static void ScaleConnectorWaypoints(
            Dictionary<string, ExportMap> maps,
            Dictionary<string, Dictionary<string, ExportNode>> allNodesOnMap,
            Dictionary<string, Dictionary<string, PointD>> centersBeforeScaling)
        {
            foreach (var (pageId, map) in maps)
            {
                if (map.Connectors == null)
                {
                    continue;
                }

                // Rekeyed by the current node.Id because the inner dictionary still uses ids from
                // before RedefineIds, while connector SourceNodeId and TargetNodeId already use
                // the new ones.
                var nodesById = allNodesOnMap[pageId].Values.ToDictionary(node => node.Id);
                // One fallback scale per page, used on an axis where a route's own start and end
                // nearly coincide.
                var mapScale = GetMapScale(nodesById, centersBeforeScaling[pageId]);

                foreach (var connector in map.Connectors)
                {
                    var waypoints = connector.Waypoints;
                    // Null or two-point routes need no bends refitted and are kept unchanged.
                    if (waypoints == null || waypoints.Count < 3)
                    {
                        continue;
                    }

                    if (!nodesById.TryGetValue(connector.SourceNodeId, out var sourceNode) ||
                        !nodesById.TryGetValue(connector.TargetNodeId, out var targetNode))
                    {
                        // Without both end nodes there is no anchor to attach the route to, so the
                        // connector falls back to having no waypoints.
                        connector.Waypoints = null;
                        continue;
                    }

                    var sourcePoint = GetAnchorPoint(sourceNode, connector.SourceAnchor, nodesById);
                    var targetPoint = GetAnchorPoint(targetNode, connector.TargetAnchor, nodesById);
                    connector.Waypoints = TransformRoute(waypoints, sourcePoint, targetPoint, mapScale);
                }
            }
        }

        /// <summary>
        /// Compares how far node centres spread on each axis before and after scaling. For example,
        /// if X centres ranged from 100 to 500 before (spread 400) and from 50 to 850 after (spread
        /// 800), the X factor is 2. The centres after scaling are absolute, found by adding up
        /// parent offsets.
        /// </summary>
        private static PointD GetMapScale(Dictionary<string, ExportNode> nodes, Dictionary<string, PointD> centersBefore)
        {
            var centersAfter = nodes.Values
                .Select(node =>
                {
                    var (absoluteX, absoluteY) = GetAbsolutePosition(node, nodes);

                    return new PointD(
                        absoluteX + node.Width / 2d,
                        absoluteY + node.Height / 2d);
                })
                .ToList();

            var scaleX = GetSpreadRatio(centersBefore.Values.Select(point => point.X), centersAfter.Select(point => point.X));
            var scaleY = GetSpreadRatio(centersBefore.Values.Select(point => point.Y), centersAfter.Select(point => point.Y));

            return new PointD(scaleX, scaleY);
        }

        /// <summary>
        /// Returns 1 for empty input or when the spread before is 1 or less, so a page whose nodes
        /// share one column or row does not divide by a near-zero spread.
        /// </summary>
        private static double GetSpreadRatio(IEnumerable<double> before, IEnumerable<double> after)
        {
            var beforeValues = before.ToList();
            var afterValues = after.ToList();

            if (beforeValues.Count == 0 || afterValues.Count == 0)
            {
                return 1d;
            }

            var beforeSpread = beforeValues.Max() - beforeValues.Min();
            var afterSpread = afterValues.Max() - afterValues.Min();

            return beforeSpread > 1d
                ? afterSpread / beforeSpread
                : 1d;
        }

        /// <summary>
        /// Anchor RelX and RelY are fractions of the node's size measured from its absolute
        /// top-left, and a null anchor means the centre. For example a node at absolute (100, 40),
        /// size 80 by 60, with RelX 1 and RelY 0.5 gives (180, 70).
        /// </summary>
        private static PointD GetAnchorPoint(ExportNode node, ExportConnectorAnchor anchor, Dictionary<string, ExportNode> nodes)
        {
            var (absoluteX, absoluteY) = GetAbsolutePosition(node, nodes);
            var relativeX = anchor?.RelX ?? 0.5d;
            var relativeY = anchor?.RelY ?? 0.5d;

            return new PointD(
                absoluteX + relativeX * node.Width,
                absoluteY + relativeY * node.Height);
        }

        /// <summary>
        /// Moves the route's first point onto sourcePoint and stretches each axis so the original
        /// end lands on targetPoint. It then snaps interior bends back to horizontal and vertical
        /// segments. For example the route (0,0),(0,50),(100,50) with source (10,10) and target
        /// (210,110) gets scale 2 on both axes and becomes (10,10),(10,110),(210,110).
        /// </summary>
        private static List<ExportConnectorWaypoint> TransformRoute(
            List<ExportConnectorWaypoint> waypoints,
            PointD sourcePoint,
            PointD targetPoint,
            PointD mapScale)
        {
            var originalWaypoints = waypoints.Select(point => new PointD(point.X, point.Y)).ToList();
            var originalSource = originalWaypoints[0];
            var originalTarget = originalWaypoints[^1];
            var originalDeltaX = originalTarget.X - originalSource.X;
            var originalDeltaY = originalTarget.Y - originalSource.Y;
            // Uses the route's own X extent when it is more than half a unit; otherwise the ratio
            // would divide by nearly zero, so the page's X spread ratio is used instead.
            var scaleX = System.Math.Abs(originalDeltaX) > 0.5d
                ? (targetPoint.X - sourcePoint.X) / originalDeltaX
                : mapScale.X;
            var scaleY = System.Math.Abs(originalDeltaY) > 0.5d
                ? (targetPoint.Y - sourcePoint.Y) / originalDeltaY
                : mapScale.Y;

            // A zero or negative factor would collapse or mirror the route, for example when the
            // target is now left of the source but was right of it, so the caller drops the
            // waypoints.
            if (scaleX <= 0d || scaleY <= 0d)
            {
                return null;
            }

            var transformed = originalWaypoints
                .Select(point => new PointD(
                    sourcePoint.X + (point.X - originalSource.X) * scaleX,
                    sourcePoint.Y + (point.Y - originalSource.Y) * scaleY))
                .ToList();

            // Pinned exactly, because scaling by separate factors can leave rounding error at the
            // end point.
            transformed[^1] = targetPoint;

            // Works backward from the target. Each interior point keeps the X of the next point
            // when the original segment between them was vertical, and its Y otherwise. Point 0 is
            // never changed, so the route stays on the source anchor.
            for (var i = transformed.Count - 2; i >= 1; i--)
            {
                var isVertical = System.Math.Abs(originalWaypoints[i].X - originalWaypoints[i + 1].X) < 0.5d;
                transformed[i] = isVertical
                    ? transformed[i] with { X = transformed[i + 1].X }
                    : transformed[i] with { Y = transformed[i + 1].Y };
            }

            // The backward pass cannot fix the first segment without moving the source point, so
            // that segment is only checked here.
            var firstSegmentIsVertical = System.Math.Abs(originalWaypoints[0].X - originalWaypoints[1].X) < 0.5d;
            var alignedWithSource = firstSegmentIsVertical
                ? System.Math.Abs(transformed[0].X - transformed[1].X) < 0.5d
                : System.Math.Abs(transformed[0].Y - transformed[1].Y) < 0.5d;

            // If the first segment is now off-axis by half a unit or more, no orthogonal route
            // fits both anchors and the waypoints are dropped.
            if (!alignedWithSource)
            {
                return null;
            }

            // Removes any remaining sub-half-unit offset so the first segment is exactly vertical
            // or horizontal.
            transformed[1] = firstSegmentIsVertical
                ? transformed[1] with { X = transformed[0].X }
                : transformed[1] with { Y = transformed[0].Y };

            // Indexes are renumbered from 0 in route order.
            return transformed.Select((point, index) => new ExportConnectorWaypoint
            {
                X = point.X,
                Y = point.Y,
                Index = index
            }).ToList();
        }

        /// <summary>
        /// Adds the X and Y of every ancestor reached through ParentId, because a child's X and Y
        /// are taken here as relative to its parent. The walk stops at the first ParentId that is
        /// not in the dictionary, so a node whose parent is on another page keeps only the offsets
        /// found so far.
        /// </summary>
        private static (double x, double y) GetAbsolutePosition(ExportNode node, Dictionary<string, ExportNode> nodes)
        {
            var absoluteX = node.X;
            var absoluteY = node.Y;
            string parentId = node.ParentId;

            while (parentId != null)
            {
                if (!nodes.TryGetValue(parentId, out var parentNode))
                {
                    break;
                }

                absoluteX += parentNode.X;
                absoluteY += parentNode.Y;
                parentId = parentNode.ParentId;
            }

            return (absoluteX, absoluteY);
        }

        /// <summary>
        /// Opens the stream as a read-only package. The pages part is required and the masters part
        /// is optional. Any failure, including a missing part, comes out as one Exception carrying
        /// the original as its inner exception.
        /// </summary>
        public static VsdxPackage DeserializeVsdxPackage(Stream data)
        {
            try
            {
                using var package = Package.Open(data, FileMode.Open, FileAccess.Read);

                // Checked with PartExists further down; a package without masters still imports,
                // with empty master lists.
                var mastersUri = new Uri("/visio/masters/masters.xml", UriKind.Relative);

                var pagesPart = package.GetPart(new Uri("/visio/pages/pages.xml", UriKind.Relative));
                var pagesRelationships = pagesPart.GetRelationships();
                var pageSerializer = new XmlSerializer(typeof(PagesData));

                // Deserialize returns null when the root element is empty; that is reported as the
                // pages part being absent.
                var pageData = (PagesData)pageSerializer.Deserialize(pagesPart.GetStream());
                if (pageData == null)
                {
                    throw new XmlSchemaException("The vsdx package doesn't contain the \"/visio/pages/pages.xml\" part");
                }

                var pageContents = new List<PageContent>();

                var masterContents = new List<MasterContent>();
                var masters = new List<Master>();

                // Every relationship of the pages part is read as a page part. Its relationship id
                // becomes PageId, which CreateMaps and CreateExportMap later match against
                // PagesInfo Relationship.Id.
                foreach (var relationship in pagesRelationships)
                {
                    var targetUri = PackUriHelper.ResolvePartUri(new Uri("/visio/pages/pages.xml", UriKind.Relative), relationship.TargetUri);
                    var pagePart = package.GetPart(targetUri);
                    var serializer = new XmlSerializer(typeof(PageContent));
                    var pageContent = (PageContent)serializer.Deserialize(pagePart.GetStream());
                    if (pageContent != null)
                    {
                        // A page whose XML deserializes to null is left out without error.
                        pageContent.PageId = relationship.Id;
                        pageContents.Add(pageContent);
                    }
                }

                // When the part is missing, masters and masterContents stay empty, so
                // InitializeShapesProperties finds no master content for any shape.
                if (package.PartExists(mastersUri))
                {
                    var mastersPart = package.GetPart(mastersUri);
                    var mastersRelationships = mastersPart.GetRelationships();
                    var masterSerializer = new XmlSerializer(typeof(MasterData));

                    var mastersData = (MasterData)masterSerializer.Deserialize(mastersPart.GetStream());
                    if (mastersData == null)
                    {
                        throw new XmlSchemaException("The vsdx package doesn't contain the \"/visio/masters/masters.xml\" part");
                    }

                    masters = mastersData.Masters;

                    foreach (var relationship in mastersRelationships)
                    {
                        var targetUri = PackUriHelper.ResolvePartUri(mastersUri, relationship.TargetUri);
                        var pagePart = package.GetPart(targetUri);
                        var serializer = new XmlSerializer(typeof(MasterContent));
                        var pageContent = (MasterContent)serializer.Deserialize(pagePart.GetStream());
                        if (pageContent != null)
                        {
                            // The relationship id is what InitializeShapesProperties compares with
                            // a master's Relationship.Id to link master metadata to its content.
                            pageContent.MasterId = relationship.Id;
                            masterContents.Add(pageContent);
                        }
                    }
                }

                return
                    new VsdxPackage
                    {
                        MastersInfo = masters,
                        Masters = masterContents,
                        PagesInfo = pageData.Pages,
                        Pages = pageContents
                    };
            }
            catch (Exception ex)
            {
                throw new Exception("Error while deserializing .vsdx package", ex);
            }
        }

        /// <summary>
        /// Groups only the top-level shapes of all pages by MasterId and, for each master whose
        /// content has a Shape, fills in what the instances leave out: text, character cells,
        /// connector geometry, width and height cells and body colours. An instance value always
        /// wins over the master's.
        /// </summary>
        private static void InitializeShapesProperties(VsdxPackage vsdxPackage)
        {
            var groups = vsdxPackage.Pages
                .SelectMany(p => p.Shapes)
                .GroupBy(s => s.MasterId);

            foreach (var groupShapes in groups)
            {
                // Two lookups: the master id leads to the MastersInfo entry, whose relationship id
                // leads to the MasterContent. Shapes whose master is not found at either step are
                // left unchanged.
                var masterData = vsdxPackage.MastersInfo.FirstOrDefault(m => m.ID == groupShapes.Key);
                var masterContent = vsdxPackage.Masters.FirstOrDefault(m => m.MasterId == masterData?.Relationship.Id);

                if (masterContent?.Shape != null)
                {
                    var masterTextData = masterContent.Shape.Text;
                    // Master cells are looked up once per group and then shared by all its
                    // instances.
                    var masterWidthCell = masterContent.Shape.Cells?.FirstOrDefault(c => c.PropertyName == "Width");
                    var masterHeightCell = masterContent.Shape.Cells?.FirstOrDefault(c => c.PropertyName == "Height");
                    var masterBodyShape = FindMasterBodyShape(masterContent.Shape);
                    var masterCharacterCells = ResolveMasterCharacterCells(masterContent.Shape);

                    foreach (var shape in groupShapes)
                    {
                        if (shape.Text == null && masterTextData != null)
                        {
                            shape.Text = masterTextData;
                        }

                        // Runs for every instance of the master, even one with no Cells list.
                        InheritMasterTextStyle(shape, masterCharacterCells);
                        InheritMasterConnectorGeometry(shape, masterContent.Shape);

                        // Size and colour inheritance only adds to an existing Cells list; an
                        // instance with null Cells gets none of them.
                        if (shape.Cells != null)
                        {
                            // A Width or Height already on the instance is kept; the master's cell
                            // is added only when the name is absent.
                            if (masterWidthCell != null && shape.Cells.All(c => c.PropertyName != "Width"))
                            {
                                shape.Cells.Add(masterWidthCell);
                            }

                            if (masterHeightCell != null && shape.Cells.All(c => c.PropertyName != "Height"))
                            {
                                shape.Cells.Add(masterHeightCell);
                            }

                            InheritBodyColors(shape, masterBodyShape, masterContent.Shape);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only shapes with a BeginX cell, that is shapes with begin and end points, are handled.
        /// Master and instance Geometry rows are merged by row index: instance cells replace master
        /// cells of the same name, and a deleted instance row removes that index. For example
        /// master rows 1, 2 and 3 with an instance row 2 overriding X and row 3 deleted give rows 1
        /// and 2, where row 2 holds the master's other cells plus the instance X.
        /// </summary>
        private static void InheritMasterConnectorGeometry(Shape shape, Shape masterShape)
        {
            if (shape.Cells == null || !shape.Cells.Any(cell => cell.PropertyName == "BeginX"))
            {
                return;
            }

            var masterRows = masterShape.GetSection("Geometry")?.Rows ?? new List<Row>();
            var shapeGeometrySection = shape.GetSection("Geometry");
            var shapeRows = shapeGeometrySection?.Rows ?? new List<Row>();

            // Merging needs a numeric index on every row; if any row on either side lacks one, or
            // the master has no rows, the instance geometry is left untouched.
            if (masterRows.Count == 0 || masterRows.Concat(shapeRows).Any(row => row.IndexValue == null))
            {
                return;
            }

            // If two rows share an index, the first one listed is used.
            var masterRowsByIndex = masterRows
                .GroupBy(row => row.IndexValue!.Value)
                .ToDictionary(group => group.Key, group => group.First());
            var shapeRowsByIndex = shapeRows
                .GroupBy(row => row.IndexValue!.Value)
                .ToDictionary(group => group.Key, group => group.First());
            var mergedRows = new List<Row>();

            // The merged rows come out in ascending index order, covering the indexes present on
            // either side.
            foreach (var index in masterRowsByIndex.Keys.Union(shapeRowsByIndex.Keys).Order())
            {
                shapeRowsByIndex.TryGetValue(index, out var shapeRow);
                masterRowsByIndex.TryGetValue(index, out var masterRow);

                if (shapeRow?.IsDeleted == true)
                {
                    continue;
                }

                var shapeCells = shapeRow?.Cells ?? new List<Cell>();
                // Master cells whose name the instance row lacks are placed before the instance
                // cells in the merged row.
                var missingMasterCells = (masterRow?.Cells ?? new List<Cell>())
                    .Where(masterCell => shapeCells.All(cell => cell.PropertyName != masterCell.PropertyName));

                mergedRows.Add(new Row
                {
                    Name = shapeRow?.Name ?? masterRow?.Name ?? string.Empty,
                    Type = shapeRow?.Type ?? masterRow?.Type,
                    Index = index.ToString(CultureInfo.InvariantCulture),
                    Cells = [.. missingMasterCells, .. shapeCells]
                });
            }

            // An instance with no Geometry section gets one, and a Sections list if it had none,
            // so the merged master rows are kept.
            if (shapeGeometrySection == null)
            {
                shapeGeometrySection = new Section { Name = "Geometry" };
                (shape.Sections ??= new List<Section>()).Add(shapeGeometrySection);
            }

            shapeGeometrySection.Rows = mergedRows;
        }

        /// <summary>
        /// Picks the master sub-shape whose colours stand for the whole shape. A shape named
        /// MainShape is chosen first. Otherwise the non-group shape with a Geometry section and the
        /// largest Width times Height wins, the earliest in document order on ties. The master's
        /// top shape is the last fallback.
        /// </summary>
        private static Shape FindMasterBodyShape(Shape masterShape)
        {
            var shapes = FlattenInDocumentOrder(masterShape).ToList();
            var mainShape = shapes.FirstOrDefault(shape =>
                string.Equals(shape.NameU, MainShapeName, StringComparison.OrdinalIgnoreCase));

            return mainShape
                ?? shapes
                    .Where(shape => shape.Type != GroupShapeType && shape.GetSection("Geometry") != null)
                    .OrderByDescending(shape => shape.Width * shape.Height)
                    .FirstOrDefault()
                ?? masterShape;
        }

        /// <summary>
        /// For FillForegnd and LineColor, when the instance has no cell of that name, it copies the
        /// first hex colour found. It looks first on the instance sub-shape made from the master
        /// body, then on the master body, then on the master's top shape. Values that do not start
        /// with '#' are passed over, so such a source falls through to the next one.
        /// </summary>
        private static void InheritBodyColors(Shape shape, Shape masterBody, Shape masterShape)
        {
            var cells = shape.Cells;
            if (cells == null)
            {
                return;
            }

            // Skip(1) leaves out the instance itself; its sub-shape is matched through
            // MasterShapeId equal to the master body's Id, and null here just drops that source.
            var instanceBody = FlattenInDocumentOrder(shape)
                .Skip(1)
                .FirstOrDefault(child => child.MasterShapeId == masterBody.Id);

            foreach (var cellName in BodyColorCells)
            {
                if (cells.Any(cell => cell.PropertyName == cellName))
                {
                    continue;
                }

                var inheritedCell = new[] { instanceBody, masterBody, masterShape }
                    .Select(source => source?.Cells?.FirstOrDefault(cell => cell.PropertyName == cellName))
                    .FirstOrDefault(cell => IsHexColor(cell?.PropertyValue));

                if (inheritedCell != null)
                {
                    cells.Add(inheritedCell);
                }
            }
        }

        /// <summary>
        /// Yields the shape first, then each child subtree in order (depth-first pre-order),
        /// treating a null Shapes list as having no children.
        /// </summary>
        private static IEnumerable<Shape> FlattenInDocumentOrder(Shape shape)
        {
            yield return shape;

            foreach (var child in shape.Shapes ?? new List<Shape>())
            {
                foreach (var nested in FlattenInDocumentOrder(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Gathers the Character rows of the master and all its sub-shapes in document order and
        /// takes, for each of Style, Color, Strikethru and Size, the first cell that carries a real
        /// value. Those values are non-zero flags, a hex colour, "1" and a positive size. The
        /// result therefore holds at most four cells, and none for a property that only ever has
        /// default values.
        /// </summary>
        private static List<Cell> ResolveMasterCharacterCells(Shape masterShape)
        {
            var characterRows = FlattenInDocumentOrder(masterShape)
                .SelectMany(shape => shape.GetSection("Character")?.Rows ?? new List<Row>())
                .ToList();
            var result = new List<Cell>();

            var styleCell = FindMeaningfulCell("Style", cell => cell.GetValue<int>() != 0);
            if (styleCell != null)
            {
                result.Add(styleCell);
            }

            var colorCell = FindMeaningfulCell("Color", cell => IsHexColor(cell.PropertyValue));
            if (colorCell != null)
            {
                result.Add(colorCell);
            }

            var strikethroughCell = FindMeaningfulCell("Strikethru", cell => cell.PropertyValue == "1");
            if (strikethroughCell != null)
            {
                result.Add(strikethroughCell);
            }

            var sizeCell = FindMeaningfulCell("Size", cell => cell.GetValue<double>() > 0d);
            if (sizeCell != null)
            {
                result.Add(sizeCell);
            }

            return result;

            // Checks each row's first cell with the given name; a row without that cell is skipped
            // and the search moves on to the next row.
            Cell FindMeaningfulCell(string propertyName, Func<Cell, bool> isMeaningful)
            {
                return characterRows
                    .Select(row => row.Cells?.FirstOrDefault(cell => cell.PropertyName == propertyName))
                    .FirstOrDefault(cell => cell != null && isMeaningful(cell));
            }
        }

        /// <summary>
        /// Only the first Character row is changed, the same row ApplyTextStyle reads later. A
        /// missing section or row is created, named "0", and master cells are added only for names
        /// the row does not already have.
        /// </summary>
        private static void InheritMasterTextStyle(Shape shape, IReadOnlyList<Cell> masterCharacterCells)
        {
            if (masterCharacterCells.Count == 0)
            {
                return;
            }

            var characterSection = shape.GetSection("Character");
            if (characterSection == null)
            {
                characterSection = new Section { Name = "Character", Rows = new List<Row>() };
                (shape.Sections ??= new List<Section>()).Add(characterSection);
            }

            characterSection.Rows ??= new List<Row>();

            var characterRow = characterSection.Rows.FirstOrDefault();
            if (characterRow == null)
            {
                characterRow = new Row { Name = "0", Cells = new List<Cell>() };
                characterSection.Rows.Add(characterRow);
            }

            characterRow.Cells ??= new List<Cell>();

            foreach (var masterCell in masterCharacterCells)
            {
                if (characterRow.Cells.All(existing => existing.PropertyName != masterCell.PropertyName))
                {
                    characterRow.Cells.Add(masterCell);
                }
            }
        }
        
        /// <summary>
        /// Multi-page output keeps the Guid.Empty key for an overview map that gets one link node
        /// per page. Each page map is stored under a new GUID and carries its link node id as
        /// ParentNodeId. With no pages in single-page mode, the notation's default map is returned
        /// unchanged.
        /// </summary>
        private Dictionary<string, ExportMap> CreateMaps(VsdxPackage vsdxPackage, bool importAllPages)
        {
            var defaultExportMap = _notationFactory.CreateDefaultMap();

            if (!importAllPages || vsdxPackage.Pages.Count == 1)
            {
                var defaultVsdxPage = vsdxPackage.Pages.MinBy(p => p.PageNumber);
                if (defaultVsdxPage != null)
                {
                    defaultExportMap = CreateExportMap(defaultVsdxPage, vsdxPackage);
                }

                return new Dictionary<string, ExportMap>
                {
                    { Guid.Empty.ToString(), defaultExportMap }
                };
            }
            else
            {
                var maps = new Dictionary<string, ExportMap>
                {
                    { Guid.Empty.ToString(), defaultExportMap }
                };
                // idx counts every page in PageNumber order, including pages skipped below, so a
                // skipped page leaves a gap in the row of link nodes.
                foreach (var (page, idx) in vsdxPackage.Pages.OrderBy(p => p.PageNumber)
                    .Select((page, idx) => (page, idx)))
                {
                    var corePage = vsdxPackage.PagesInfo.FirstOrDefault(p => p.Relationship.Id == page.PageId);

                    // Pages without a matching PagesInfo entry get neither a link node nor a map.
                    if (corePage is not null)
                    {
                        var linkNode = _notationFactory.CreateLinkNode(corePage.Name);
                        // The added copy keeps linkNode.Id, which the page map below stores as its
                        // parent. Link nodes are laid out in one row with 20 units between them:
                        // for a width of 100 the X values are 0, 120, 240 and so on, and Y equals
                        // the node height.
                        defaultExportMap.Nodes.Add(linkNode with { Y = linkNode.Height, X = (linkNode.Width + 20) * idx });
                        try
                        {
                            var exportMap = CreateExportMap(page, vsdxPackage, linkNode.Id);
                            maps[Guid.NewGuid().ToString()] = exportMap;
                        }
                        catch (System.Exception ex)
                        {
                            // The exception is written to the console and rethrown as is, so one
                            // failing page stops the whole import.
                            Console.WriteLine(ex);
                            throw;
                        }
                    }
                }
                return maps;
            }
        }

        /// <summary>
        /// Indexes every shape of the page, nested ones included, by its id as a string; when ids
        /// repeat, the first one found in the flattening wins.
        /// </summary>
        private static Dictionary<string, Shape> CollectShapes(List<Shape> shapes)
        {
            return shapes
                .Flatten(shape => shape.Shapes ?? new List<Shape>())
                .GroupBy(shape => shape.Id)
                .ToDictionary(g => g.Key.ToString(), g => g.First());
        }
        
        /// <summary>
        /// Builds one page's map. It retargets connections, flattens groups into nodes, turns
        /// mapped top-level shapes into nodes or connectors and picks artefacts out of nested
        /// shapes. It then rebuilds pools from swimlane lists, attaches callouts and finally nests
        /// nodes into boundary hosts and containers. Apart from the missing page check, each error
        /// is rethrown with the page id in its message.
        /// </summary>
        private ExportMap CreateExportMap(PageContent page, VsdxPackage vsdxPackage, string parentNodeId = null)
        {
            var nodes = new List<ExportNode>();
            var connectors = new List<ExportConnector>();
            
            var pageInfo = vsdxPackage.PagesInfo.FirstOrDefault(p => p.Relationship.Id == page.PageId);
            if (pageInfo == null)
            { 
                throw new Exception($"Not found page with id {page.PageId}");
            }

            try
            {
                // Both lookups must exist before connections are retargeted, and both are built
                // from the shapes as they are before GetShapesInGroup changes nested coordinates.
                var parentShapes = GetParentShapes(page);
                var groupToMainShape = GetAllGroupsOnPage(page, vsdxPackage.MastersInfo);
                
                // Connections to a group move to its main shape first. The second call sees the
                // updated ToSheet values, so a connection can then move on to the direct parent of
                // a nested shape inside a mastered shape.
                RedefineConnectorsForShapes(page.Connects, groupToMainShape);
                RedefineConnectorsForShapes(page.Connects, parentShapes);
                
                var allShapesOnPage = CollectShapes(page.Shapes);
                // Only top-level shapes that FindMainShape recorded as groups are flattened here;
                // every other top-level shape goes through the loop further down.
                var groupShapes = page.Shapes.Where(s => groupToMainShape.ContainsKey(s.Id));

                foreach (var groupShape in groupShapes)
                {
                    var flattenGroupNodes = FlattenGroupShapeToExportNodes(groupShape, pageInfo, vsdxPackage.MastersInfo);
                    nodes.AddRange(flattenGroupNodes);
                    // A shape that listed the group as a child now lists the group's flattened
                    // nodes instead, so the nesting step at the end places those nodes inside it.
                    var shapesWithReferencesToGroupShape = page.Shapes.Where(s => s.ChildIds.Contains(groupShape.Id)).ToList();

                    foreach (var shape in shapesWithReferencesToGroupShape)
                    {
                        // Edits a new list instead of the one the shape held.
                        shape.ChildIds = shape.ChildIds.ToList();
                        shape.ChildIds.Remove(groupShape.Id);
                        // Node ids are still the decimal shape ids at this point, which is why
                        // they can be parsed back to longs.
                        shape.ChildIds.AddRange(flattenGroupNodes.Select(n => long.Parse(n.Id)));
                    }
                }
                
                var shapesWithoutGroupShape = page.Shapes.Where(s => !groupToMainShape.ContainsKey(s.Id));
                
                foreach (var shape in shapesWithoutGroupShape)
                {
                    // Unmapped shapes produce no node or connector of their own, but their nested
                    // shapes are still searched below.
                    var hasValidKey = _comparisons.TryGetValue(shape.MasterId, out var type);
                    if (hasValidKey)
                    {
                        var connectionType = _connectorTypeResolver.Resolve(shape);
                        if (connectionType != null)
                        {
                            var exportConnector = CreateExportConnector(shape, pageInfo, page, connectionType.Value, allShapesOnPage);
                            if (exportConnector == null)
                            {
                                // A connector not glued at both ends to shapes on this page is
                                // left out.
                                continue;
                            }
                            connectors.Add(exportConnector);
                        }
                        else
                        {
                            shape.BaseType = type;
                            shape.Type = _shapeTypeAssigner.AssignType(shape);
                            var node = CreateExportNode(shape, null, pageInfo);
                            node.Markers = _shapeMarkerAssigner.AssignMarkers(shape);
                            nodes.Add(node);
                        }
                    }
                    // Also turns the nested shapes' coordinates into page coordinates, using the
                    // parent's corner at its smallest X and Y as their origin.
                    var nestedShapes = GetShapesInGroup(shape.Shapes, shape.X - shape.Width / 2, shape.Y - shape.Height / 2, vsdxPackage.MastersInfo);
                    if (nestedShapes.Count > 0)
                    {
                        // The container that takes nested artefacts is the first top-level shape
                        // that lists this shape as a child and is either mapped or made from a
                        // master named swimlane.
                        var parentShape = page.Shapes.FirstOrDefault(s => s.ChildIds.Contains(shape.Id) &&
                            (_comparisons.ContainsKey(s.MasterId) ||
                             vsdxPackage.MastersInfo.Any(m => m.ID == s.MasterId &&
                                 (m.NameU ?? m.Name) is { } masterName &&
                                 masterName.Equals("swimlane", StringComparison.InvariantCultureIgnoreCase))));
                        foreach (var nestedShape in nestedShapes)
                        {
                            // Among nested shapes, only mapped ones whose type is in
                            // ArtefactElementsWithoutGroup are imported; all others are dropped.
                            var hasValidArtefactKey = _comparisons.TryGetValue(nestedShape.MasterId, out var artefactType) &&
                                                      BpmnElements.ArtefactElementsWithoutGroup.Contains(artefactType);
                            if (!hasValidArtefactKey)
                            {
                                continue;
                            }
                            var connectionType = _connectorTypeResolver.Resolve(nestedShape);
                            if (connectionType != null)
                            {
                                var exportConnector = CreateExportConnector(nestedShape, pageInfo, page, connectionType.Value, allShapesOnPage);
                                if (exportConnector == null)
                                {
                                    continue;
                                }
                                connectors.Add(exportConnector);
                            }
                            else
                            {
                                nestedShape.BaseType = artefactType;
                                nestedShape.Type = _shapeTypeAssigner.AssignType(nestedShape);
                                var node = CreateExportNode(nestedShape, null, pageInfo);
                                node.Markers = _shapeMarkerAssigner.AssignMarkers(nestedShape);
                                nodes.Add(node);
                                if (parentShape != null)
                                {
                                    // Appending the artefact's id lets the nesting step move its
                                    // node under the container.
                                    parentShape.ChildIds = parentShape.ChildIds.Append(nestedShape.Id).ToList();
                                }
                            }
                        }
                    }
                }
                // Pool rebuilding only runs when the document has a master named "cff container",
                // checked through NameU or else Name, ignoring case.
                var poolMaster = vsdxPackage.MastersInfo.FirstOrDefault(m =>
                {
                    var name = m.NameU ?? m.Name;
                    return name is not null && name.Equals("cff container", StringComparison.InvariantCultureIgnoreCase);
                });
                if (poolMaster != null)
                {
                    var poolShapes = page.Shapes.Where(s => s.MasterId == poolMaster.ID);
                    var swimLineMaster = vsdxPackage.MastersInfo.FirstOrDefault(m =>
                        string.Equals(m.NameU, "swimlane list", StringComparison.InvariantCultureIgnoreCase));
                    var phaseListMaster = vsdxPackage.MastersInfo.FirstOrDefault(m =>
                        string.Equals(m.NameU, "phase list", StringComparison.InvariantCultureIgnoreCase));
                    var separatorMaster = vsdxPackage.MastersInfo.FirstOrDefault(m =>
                        string.Equals(m.NameU, "separator", StringComparison.InvariantCultureIgnoreCase) ||
                        string.Equals(m.NameU, "separator (vertical)", StringComparison.InvariantCultureIgnoreCase));

                    // All three list masters must exist; if any is missing, pools keep their
                    // original children and callouts.
                    if (swimLineMaster is not null && separatorMaster is not null && phaseListMaster is not null)
                    {
                        foreach (var pool in poolShapes)
                        {
                            var swimLaneList = page.Shapes.FirstOrDefault(s => s.MasterId == swimLineMaster.ID &&
                                                                              pool.ChildIds.Contains(s.Id));

                            var phaseList = page.Shapes.FirstOrDefault(s => s.MasterId == phaseListMaster.ID &&
                                                                            pool.ChildIds.Contains(s.Id));
                            
                            // The separator must be a child of the phase list found for the same
                            // pool; with no phase list, none is found.
                            var separators = page.Shapes.FirstOrDefault(s => phaseList != null &&
                                                                             s.MasterId == separatorMaster.ID &&
                                                                             phaseList.ChildIds.Contains(s.Id));

                            if (swimLaneList != null && separators != null)
                            {
                                // The lane ids come from the list's MemberOfList relationships, in
                                // the order GetRelationships returns them.
                                var swimLaneRelationships = swimLaneList.GetRelationships([RelationshipType.MemberOfList]);

                                foreach (var swimLaneId in swimLaneRelationships)
                                {
                                    // A lane that did not become a node earlier is created here
                                    // with the fixed types horizontalRoad and swimlane, as long as
                                    // its shape is on the page.
                                    if (nodes.All(n => n.Id != swimLaneId.ToString()))
                                    {
                                        if (allShapesOnPage.TryGetValue(swimLaneId.ToString(), out var swimLaneShape))
                                        {
                                            swimLaneShape.Type = "horizontalRoad";
                                            swimLaneShape.BaseType = "swimlane";
                                            var node = CreateExportNode(swimLaneShape, null, pageInfo);
                                            node.Markers = _shapeMarkerAssigner.AssignMarkers(swimLaneShape);
                                            nodes.Add(node);
                                        }
                                    }
                                }

                                // The pool's children become exactly the lanes, so the nesting
                                // step puts the lanes under the pool, and the pool takes the
                                // separator's callouts.
                                pool.ChildIds = swimLaneRelationships;
                                pool.CalloutIds = separators.CalloutIds;

                                // When the pool has a node, it takes the type of the first lane in
                                // list order that has a node.
                                var poolExportNode = nodes.FirstOrDefault(n => n.Id == pool.Id.ToString());
                                var newChild = swimLaneRelationships
                                    .Select(id => nodes.FirstOrDefault(n => n.Id == id.ToString()))
                                    .FirstOrDefault(n => n != null);
                                if (poolExportNode != null && newChild != null)
                                {
                                    poolExportNode.Type = newChild.Type;
                                }
                            }
                        }
                    }
                }

                // Callout shapes are looked up among top-level shapes only and attached to the
                // node that has the owner's id. An owner with no node, for example an unmapped
                // shape, loses its callouts.
                foreach (var shapeWithCallout in page.Shapes.Where(s => s.CalloutIds.Count != 0))
                {
                    var calloutShapes = page.Shapes
                        .Where(s => shapeWithCallout.CalloutIds.Contains(s.Id));

                    var node = nodes.FirstOrDefault(n => n.Id == shapeWithCallout.Id.ToString());
                    
                    if (node is not null)
                    {
                        foreach (var calloutShape in calloutShapes)
                        {
                            var callout = CreateExportCallout(calloutShape, pageInfo);
                            node.Callouts?.Add(callout);
                        }
                    }
                }
                // Works on a snapshot so nodes can be removed from the list while looping.
                // Boundary events come first, so they sit in their host's Children before the host
                // itself may be moved into a container. Nodes with fewer ChildIds follow before
                // those with more, so inner containers take their children before outer ones.
                foreach (var node in nodes.OrderByDescending(n => BpmnElements.AllBoundaryEventElements.Contains(n.Type)).ThenBy(n => allShapesOnPage.TryGetValue(n.Id, out var shape) ? shape.ChildIds.Count : 0).ToList())
                {
                    if (allShapesOnPage.TryGetValue(node.Id, out var shape))
                    {
                        if (shape.BoundaryHostId.HasValue)
                        {
                            // A boundary event whose host has no node stays at the top level.
                            var parent = nodes.FirstOrDefault(n => n.Id == shape.BoundaryHostId.ToString());
                            if (parent != null && parent.Children != null)
                            {
                                parent.Children.Add(node);
                                nodes.Remove(node);
                            }
                        }

                        // Only nodes still in the top-level list can be taken, so a node already
                        // nested under another parent is never claimed a second time.
                        var child = nodes.Where(n => shape.ChildIds.Select(i => i.ToString()).Contains(n.Id)).ToList();
                        if (child.Count != 0 && node.Children != null)
                        {
                            node.Children.AddRange(child);
                            foreach (var c in child)
                            {
                                c.ParentId = node.Id;
                                nodes.Remove(c);
                            }
                        }
                    }
                }
                
                // The notation factory makes the map; parentNodeId is null for single-page imports
                // and the link node id otherwise.
                return _notationFactory.CreateMap(pageInfo.Name, parentNodeId, nodes, connectors); 
            }
            
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception.
                throw new Exception($"Error while importing page {page.PageId}", ex);
            }
        }

        /// <summary>
        /// Starts from top-level shapes without a master, which are treated as groups. Each is
        /// mapped to the first shape found inside it that has or gains a master; recursion also
        /// records nested groups that resolve to a different shape.
        /// </summary>
        private static Dictionary<long, Shape> GetAllGroupsOnPage(PageContent page, List<Master> masters)
        {
            var shapeToMainShape = new Dictionary<long, Shape>();
            foreach (var shape in page.Shapes.Where(s => s.MasterId == 0))
            {
                FindMainShape(shape, shapeToMainShape, masters);
            }

            return shapeToMainShape;
        }

        /// <summary>
        /// Starts from top-level shapes that have a master and maps every descendant to its direct
        /// parent, not to the top-level shape.
        /// </summary>
        private static Dictionary<long, Shape> GetParentShapes(PageContent page)
        {
            var shapeToParent = new Dictionary<long, Shape>();
            foreach (var shape in page.Shapes.Where(s => s.MasterId != 0))
            {
               SetParentShape(shape, shapeToParent);
            }

            return shapeToParent;
        }

        /// <summary>
        /// Stops at shapes with a null Shapes list; a repeated id keeps the parent recorded last.
        /// </summary>
        private static void SetParentShape(Shape shape, Dictionary<long, Shape> shapeToParent)
        {
            if (shape.Shapes == null)
            {
                return;
            }
            foreach (var nestedShape in shape.Shapes)
            {
                shapeToParent[nestedShape.Id] = shape;
                SetParentShape(nestedShape, shapeToParent);
            }
        }

        /// <summary>
        /// A shape with a master is its own main shape. A shape without one takes the id of a
        /// master with matching names if there is one, which changes its MasterId. Otherwise its
        /// children are searched depth-first and the first hit wins. A pair is recorded only when
        /// the main shape is a different shape, so a group that matched a master itself is not
        /// treated as a group.
        /// </summary>
        private static Shape? FindMainShape(Shape groupShape, Dictionary<long, Shape> groupToMainShape, List<Master> masters)
        {
            Shape? mainShape = null;
            
            if (groupShape.MasterId != 0)
            {
                mainShape = groupShape;
            }
            else
            {
                var masterId = FindSimilarMaster(groupShape, masters);
                if (masterId != null)
                {
                    mainShape = groupShape;
                    mainShape.MasterId = masterId.Value;

                }
                else if (groupShape.Shapes != null)
                {
                    foreach (var nestedShape in groupShape.Shapes)
                    {
                        var result = FindMainShape(nestedShape, groupToMainShape, masters);
                        if (result != null)
                        {
                            mainShape = result;
                            break;
                        }
                    }
                }
            }
            
            if (mainShape != null && groupShape.Id != mainShape.Id)
            {
                groupToMainShape[groupShape.Id] = mainShape;
            }

            return mainShape;
        }

        /// <summary>
        /// Rewrites ToSheet in place with one lookup per connection; the result is not looked up
        /// again in the same call.
        /// </summary>
        private static void RedefineConnectorsForShapes(List<Connect> connects, Dictionary<long, Shape> shapes)
        {
            foreach (var connector in connects)
            {
                if (shapes.TryGetValue(connector.ToSheet, out var mainShape))
                {
                    connector.ToSheet = mainShape.Id;
                }
            }
        }

        /// <summary>
        /// The group itself never becomes a node. Only nested shapes that have, or gain through
        /// name matching, a master found in the comparison table become nodes, with their
        /// coordinates already turned into page coordinates.
        /// </summary>
        private List<ExportNode> FlattenGroupShapeToExportNodes(Shape groupShape, Page pageInfo, List<Master> masters)
        {

            if (groupShape.Shapes == null)
            {
                return new List<ExportNode>();
            }

            var resultNodes = new List<ExportNode>();

            // The origin is the group's corner at its smallest X and Y: its centre X and Y minus
            // half its width and height.
            var flattenShapes = GetShapesInGroup(groupShape.Shapes, groupShape.X - groupShape.Width / 2,
                groupShape.Y - groupShape.Height / 2, masters);

            foreach (var nestedShape in flattenShapes)
            {
                var hasValidKey = _comparisons.TryGetValue(nestedShape.MasterId, out var type);
                if (!hasValidKey)
                {
                    continue;
                }
                nestedShape.BaseType = type;
                nestedShape.Type = _shapeTypeAssigner.AssignType(nestedShape);

                var node = CreateExportNode(nestedShape, null, pageInfo);
                node.Markers = _shapeMarkerAssigner.AssignMarkers(nestedShape);
                resultNodes.Add(node);
            }

            return resultNodes;
        }
        
        /// <summary>
        /// Changes X and Y of every shape it visits from parent-relative to page coordinates and
        /// returns, depth-first, those that have a master or gain one by name matching. For example
        /// a parent centred at (10, 8) of size 4 by 2 gives origin (8, 7), and a child at (1, 0.5)
        /// moves to (9, 7.5). Children of shapes without a master are still visited and can be
        /// returned.
        /// </summary>
        private static List<Shape> GetShapesInGroup(List<Shape> shapes, double originX, double originY, List<Master> masters)
        {
            if (shapes == null)
            {
                return new List<Shape>();
            }

            var result = new List<Shape>();

            foreach (var shape in shapes)
            {
                shape.X = originX + shape.X;
                shape.Y = originY + shape.Y;
                if (shape.MasterId == 0)
                {
                    var masterId = FindSimilarMaster(shape, masters);
                    if (masterId != null)
                    {
                        shape.MasterId = masterId.Value;

                    }
                }
                if (shape.MasterId != 0)
                {
                    result.Add(shape);
                }
                // The child origin is worked out from this shape's updated page coordinates, so
                // offsets add up through each level of nesting.
                var childOriginX = shape.X - shape.Width / 2;
                var childOriginY = shape.Y - shape.Height / 2;
                result.AddRange(GetShapesInGroup(shape.Shapes, childOriginX, childOriginY, masters));
            }
            return result;
        }

        /// <summary>
        /// Returns the ID of the first master whose NameU and Name both equal the shape's NameU and
        /// Name after RemoveNumbering, ignoring case. Masters with a null Name or NameU never
        /// match, and null is returned when no master matches.
        /// </summary>
        public static int? FindSimilarMaster(Shape shape, List<Master> masters)
        {
            return masters.FirstOrDefault(m =>
                m.Name != null && m.NameU != null &&
                m.NameU.Equals(shape.NameU.RemoveNumbering(), StringComparison.InvariantCultureIgnoreCase) &&
                m.Name.Equals(shape.Name.RemoveNumbering(), StringComparison.InvariantCultureIgnoreCase))?.ID;
        }

        /// <summary>
        /// Converts the shape's centre and the page's upward Y into a top-left corner in a Y-down
        /// frame. For example, page height 11, centre Y 8 and height 2 give y = 11 - 8 - 1 = 2. A
        /// width or height of 1 or less is replaced by the notation's default size, and the style
        /// is built here, which also records the font size.
        /// </summary>
        private ExportNode CreateExportNode(Shape shape, string? parentId, Page page)
        {
            var x = shape.X - shape.Width / 2;
            var y = (page.Height - shape.Y - shape.Height / 2);
            var text = GetShapeText(shape);
            var style = CreateNodeStyle(shape);

            // The text pin is stored relative to the shape's lower edge, so Height - TextY turns
            // it into a downward offset from the top before the placement is chosen.
            var pos = shape.HasTextPin
                ? LabelPositionHelper.GetTextPlacement(
                    new RectangleD(x, y, shape.Width, shape.Height),
                    new RectangleD(x + shape.TextX, y + shape.Height - shape.TextY, 0, 0))
                : LabelPlacementType.Center;

            (int width, int height) = _notationFactory.GetDefaultNodeSize(shape);
            // Read from the Property section row ByteGuid, cell Value.
            var activityId = shape.GetSectionCellValue<string>("Property", "ByteGuid", "Value");
            return
                new ExportNode
                {
                    Type = shape.Type,
                    Id = shape.Id.ToString(),
                    ActivityId = activityId,
                    ParentId = parentId,
                    Children = new List<ExportNode>(),
                    Text = text ?? string.Empty,
                    TextPlacement = pos,
                    X = x,
                    Y = y,
                    Width = shape.Width > 1 ? shape.Width : width,
                    Height = shape.Height > 1 ? shape.Height : height,
                    Properties = new List<ExportProperty>(),
                    Callouts = new List<ExportCallout>(),
                    Style = style,
                };
        }

        /// <summary>
        /// Builds a connector only when this shape has a connection recorded from its EndX cell and
        /// one from its BeginX cell, and both point at shapes on this page; otherwise it returns
        /// null. Anchors and point indexes are found from the begin and end points against the end
        /// shapes' Y-down rectangles.
        /// </summary>
        private ExportConnector CreateExportConnector(
            Shape shape,
            Page page,
            PageContent pageContent,
            ConnectionType connectionType,
            Dictionary<string, Shape> shapesOnPage)
        {
            var allConnect = pageContent.Connects.Where(c => c.FromSheet == shape.Id).ToList();
            var connectTo = allConnect.FirstOrDefault(c => c.FromCell == "EndX");
            var connectFrom = allConnect.FirstOrDefault(c => c.FromCell == "BeginX");
            if (connectTo == null || connectFrom == null)
            {
                return null;
            }

            // The tuple comes back as (to, from), so the order of the names on the left matters.
            var (shapeTo, shapeFrom) = GetAdjacentShapes(shapesOnPage, connectTo, connectFrom);
            if (shapeFrom == null || shapeTo == null)
            {
                return null;
            }

            var (sourcePoint, targetPoint) = GetSourceTargetPoints(shape, page);
            var sourceRect = new RectangleD(
                shapeFrom.X - shapeFrom.Width / 2,
                page.Height - shapeFrom.Y - shapeFrom.Height / 2,
                shapeFrom.Width,
                shapeFrom.Height
            );
            var targetRect = new RectangleD(
                shapeTo.X - shapeTo.Width / 2,
                page.Height - shapeTo.Y - shapeTo.Height / 2,
                shapeTo.Width,
                shapeTo.Height
            );
            var sourceIndex = ConnectionPointHelper.GetSourcePointIndex(sourcePoint, sourceRect);
            var targetIndex = ConnectionPointHelper.GetTargetPointIndex(targetPoint, targetRect);
            var sourceAnchor = ExportConnectorAnchor.FromWaypoint(sourcePoint, sourceRect);
            var targetAnchor = ExportConnectorAnchor.FromWaypoint(targetPoint, targetRect);
            var connectorVisualProperties =
                ConnectionTypeToMarkersResolver.GetVisualPropertiesFromConnectionType(connectionType);

            var exportConnector = new ExportConnector
            {
                Id = Guid.Empty,
                LabelPosition = ResolveConnectorLabelPosition(shape),
                Text = shape.Text?.Content ?? string.Empty,
                SourceNodeId = shapeFrom.Id.ToString(),
                TargetNodeId = shapeTo.Id.ToString(),
                SourcePointIndex = sourceIndex,
                TargetPointIndex = targetIndex,
                SourceAnchor = sourceAnchor,
                TargetAnchor = targetAnchor,
                LineStyle = connectorVisualProperties.LineStyle,
                Type = connectorVisualProperties.EdgeType,
                MarkerStart = connectorVisualProperties.MarkerStart,
                MarkerMiddle = connectorVisualProperties.MarkerMiddle,
                MarkerEnd = connectorVisualProperties.MarkerEnd,
                Waypoints = GetConnectorWaypoints(shape, page)
            };
            
            ApplyConnectorStyle(exportConnector, shape);
            
            return exportConnector;
        }
        
        /// <summary>
        /// Copies the line colour only when it is a hex value. Text style goes through a temporary
        /// Style seeded with the connector's current Color, so a character colour that is not hex
        /// leaves that Color unchanged. A positive source size is recorded against the connector
        /// for later scaling.
        /// </summary>
        private void ApplyConnectorStyle(ExportConnector connector, Shape shape)
        {
            var lineColor = shape.GetCellValue<string>("LineColor");
            if (IsHexColor(lineColor))
            {
                connector.LineColor = lineColor;
            }

            var style = new Style { TextColor = connector.Color };
            double? sourceFontSize = ApplyTextStyle(style, shape);
            connector.Color = style.TextColor;
            connector.FontBold = style.FontBold;
            connector.FontItalic = style.FontItalic;
            connector.FontUnderline = style.FontUnderline;
            connector.FontStrikethrough = style.FontStrikethrough;
            if (sourceFontSize is { } fontSize)
            {
                _sourceFontSizes[connector] = fontSize;
            }
        }

        /// <summary>
        /// Rebuilds a bent route from the connector's geometry. The local vertices are rotated by
        /// Angle in radians about the first vertex and moved so that vertex sits on BeginX/BeginY.
        /// The route must end at EndX/EndY, and after cleanup it needs at least three axis-aligned
        /// points; Y is flipped to the page's downward frame. For example with angle π/2 a local
        /// offset (2, 0) becomes (0, 2) from the begin point.
        /// </summary>
        private static List<ExportConnectorWaypoint> GetConnectorWaypoints(Shape connectorShape, Page page)
        {
            // Takes the first section whose name starts with Geometry, matching any suffix.
            var geometrySection = connectorShape.Sections?
                .FirstOrDefault(section => section.Name.StartsWith("Geometry", StringComparison.OrdinalIgnoreCase));
            // Deleted rows are left out and rows without an index go last.
            var geometryRows = (geometrySection?.Rows ?? new List<Row>())
                .Where(row => !row.IsDeleted)
                .OrderBy(row => row.IndexValue ?? int.MaxValue)
                .ToList();

            if (geometryRows.Count < 3)
            {
                return null;
            }

            // Any row other than MoveTo or LineTo, such as a curve, makes the route unusable as
            // straight segments.
            if (geometryRows.Any(row => row.Type != "MoveTo" && row.Type != "LineTo"))
            {
                return null;
            }

            var absolutePoints = geometryRows
                .Select(row => new PointD(
                    row.GetCellValue<double>("X"),
                    row.GetCellValue<double>("Y")))
                .ToList();

            var beginX = connectorShape.GetCellValue<double>("BeginX");
            var beginY = connectorShape.GetCellValue<double>("BeginY");
            var endX = connectorShape.GetCellValue<double>("EndX");
            var endY = connectorShape.GetCellValue<double>("EndY");
            // A missing or unparsable Angle cell counts as no rotation.
            var angle = double.TryParse(
                connectorShape.Cells?.FirstOrDefault(cell => cell.PropertyName == "Angle")?.PropertyValue,
                CultureInfo.InvariantCulture,
                out var parsedAngle)
                ? parsedAngle
                : 0d;
            var cos = System.Math.Cos(angle);
            var sin = System.Math.Sin(angle);
            var origin = absolutePoints[0];
            var sourcePoints = absolutePoints
                .Select(point =>
                {
                    var deltaX = point.X - origin.X;
                    var deltaY = point.Y - origin.Y;

                    return new PointD(
                        beginX + deltaX * cos - deltaY * sin,
                        beginY + deltaX * sin + deltaY * cos);
                })
                .ToList();

            var finalizedEnd = sourcePoints[^1];
            if (System.Math.Abs(finalizedEnd.X - endX) > ConnectorEndTolerance ||
                System.Math.Abs(finalizedEnd.Y - endY) > ConnectorEndTolerance)
            {
                // The stored vertices do not end at EndX/EndY, so no waypoints are taken over.
                return null;
            }

            // Cleanup can shrink a route to two points, which is a straight line, so the count is
            // checked again after it.
            var normalizedPoints = RemoveRedundantPoints(sourcePoints);
            if (normalizedPoints.Count < 3 || !IsOrthogonal(normalizedPoints))
            {
                return null;
            }

            return normalizedPoints.Select((point, index) => new ExportConnectorWaypoint
            {
                X = point.X,
                Y = page.Height - point.Y,
                Index = index
            }).ToList();
        }

        /// <summary>
        /// True when every consecutive pair differs by less than half a unit in X or in Y; a list
        /// with fewer than two points counts as orthogonal.
        /// </summary>
        private static bool IsOrthogonal(List<PointD> points)
        {
            return points.Zip(points.Skip(1)).All(segment =>
                System.Math.Abs(segment.First.X - segment.Second.X) < 0.5d ||
                System.Math.Abs(segment.First.Y - segment.Second.Y) < 0.5d);
        }

        /// <summary>
        /// Drops a point within half a unit of the last kept point, and drops the middle one of
        /// three points lying on one vertical or horizontal line. For example
        /// (0,0),(0,5),(0,10),(4,10) becomes (0,0),(0,10),(4,10).
        /// </summary>
        private static List<PointD> RemoveRedundantPoints(List<PointD> points)
        {
            var normalized = new List<PointD>();

            foreach (var point in points)
            {
                if (normalized.Count > 0 &&
                    System.Math.Abs(normalized[^1].X - point.X) < 0.5d &&
                    System.Math.Abs(normalized[^1].Y - point.Y) < 0.5d)
                {
                    continue;
                }

                if (normalized.Count >= 2)
                {
                    var previous = normalized[^1];
                    var beforePrevious = normalized[^2];
                    var alignedVertically = System.Math.Abs(beforePrevious.X - previous.X) < 0.5d &&
                                            System.Math.Abs(previous.X - point.X) < 0.5d;
                    var alignedHorizontally = System.Math.Abs(beforePrevious.Y - previous.Y) < 0.5d &&
                                              System.Math.Abs(previous.Y - point.Y) < 0.5d;

                    if (alignedVertically || alignedHorizontally)
                    {
                        normalized.RemoveAt(normalized.Count - 1);
                    }
                }

                normalized.Add(point);
            }

            return normalized;
        }

        /// <summary>
        /// Without a text pin, or with begin and end at the same place, the label sits at 50.
        /// Otherwise the text pin is projected onto the begin-to-end vector and the position is
        /// given as a percentage from 0 to 100. For example begin (0,0), end (4,0) and TextX 1 give
        /// 4 / 16 = 0.25, so 25.
        /// </summary>
        private static double ResolveConnectorLabelPosition(Shape shape)
        {
            if (!shape.HasTextPin)
            {
                return 50;
            }

            var deltaX = shape.GetCellValue<double>("EndX") - shape.GetCellValue<double>("BeginX");
            var deltaY = shape.GetCellValue<double>("EndY") - shape.GetCellValue<double>("BeginY");
            var lengthSquared = deltaX * deltaX + deltaY * deltaY;

            if (lengthSquared <= double.Epsilon)
            {
                return 50;
            }

            return System.Math.Clamp(
                (shape.TextX * deltaX + shape.TextY * deltaY) / lengthSquared,
                0d,
                1d) * 100d;
        }
        
        /// <summary>
        /// Pool types use BpmnName, falling back to the first nested text. Other shapes use their
        /// own text or, when it is empty, the first non-empty text found depth-first among nested
        /// shapes.
        /// </summary>
        private static string? GetShapeText(Shape shape)
        {
            if (BpmnElements.PoolElements.Contains(shape.Type))
            {
                var name = shape.BpmnName ?? FindTextShapeRecursive(shape);
                return name;
            }

            var text = string.IsNullOrEmpty(shape.Text?.Content)
                ? FindTextShapeRecursive(shape)
                : shape.Text?.Content;

            // A connector text that only repeats the connector's notation type is dropped.
            return IsStandardConnectorText(shape.Type, text) ? null : text;
        }

        /// <summary>
        /// True only for types in EpcElements.ConnectorElements whose trimmed text equals the type
        /// name, ignoring case.
        /// </summary>
        private static bool IsStandardConnectorText(string? shapeType, string? text) =>
            EpcElements.ConnectorElements.Contains(shapeType)
            && !string.IsNullOrWhiteSpace(text)
            && text.Trim().Equals(shapeType, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The fill is never set for gateway_parallel shapes. FillPattern "0" gives white, and
        /// otherwise FillColor is used unless it is null, empty, "0" or "1". The border colour is
        /// taken only when it is hex, and the raw font size is recorded against this Style object
        /// for later scaling.
        /// </summary>
        private Style CreateNodeStyle(Shape shape)
        {
            var result = new Style();
            
            if (shape.Type != "gateway_parallel")
            {
                if (shape.FillPattern == "0")
                {
                    result.FillColor = "#ffffff";
                }
                else if (shape.FillColor is not (null or "" or "0" or "1"))
                {
                    result.FillColor = shape.FillColor;
                }
            }

            var lineColor = shape.GetCellValue<string>("LineColor");
            if (IsHexColor(lineColor))
            {
                result.BorderColor = lineColor;
            }

            var sourceFontSize = ApplyTextStyle(result, shape);
            if (sourceFontSize is { } fontSize)
            {
                _sourceFontSizes[result] = fontSize;
            }

            return result;
        }

        /// <summary>
        /// Only checks for a leading '#', so null or an empty string is false; NotNullWhen lets
        /// callers use the value as non-null after a true result.
        /// </summary>
        private static bool IsHexColor([NotNullWhen(true)] string value) => value is ['#', ..];

        /// <summary>
        /// Reads only the first Character row, and a shape without one leaves the style untouched
        /// and returns null. Style bits 1, 2 and 4 set bold, italic and underline, so flags 5 mean
        /// bold and underlined. A colour is applied only when hex, and the Size cell is returned
        /// only when it is positive.
        /// </summary>
        private static double? ApplyTextStyle(Style style, Shape shape)
        {
            var characterRow = shape.GetSection("Character")?.Rows?.FirstOrDefault();
            if (characterRow == null)
            {
                return null;
            }

            var flags = characterRow.GetCellValue<int>("Style");
            style.FontBold = (flags & 1) != 0;
            style.FontItalic = (flags & 2) != 0;
            style.FontUnderline = (flags & 4) != 0;
            style.FontStrikethrough = characterRow.GetCellValue<string>("Strikethru") == "1";

            var textColor = characterRow.GetCellValue<string>("Color");
            if (IsHexColor(textColor))
            {
                style.TextColor = textColor;
            }

            var sourceFontSize = characterRow.GetCellValue<double>("Size");
            return sourceFontSize > 0 ? sourceFontSize : null;
        }

        /// <summary>
        /// Uses the same centre-to-top-left and Y flip as CreateExportNode; GroupId is filled in
        /// later by RedefineNodeId.
        /// </summary>
        private ExportCallout CreateExportCallout(Shape calloutShape, Page page)
        {
            var x = calloutShape.X - calloutShape.Width / 2;
            var y = (page.Height - calloutShape.Y - calloutShape.Height / 2);

            return new ExportCallout()
            {
                X = x,
                Y = y,
                Width = calloutShape.Width,
                Height = calloutShape.Height,
                Value = calloutShape.Text?.Content ?? string.Empty,
            };
        }

        /// <summary>
        /// Returns the first non-empty text in depth-first pre-order, starting with the shape
        /// itself, or null when there is none.
        /// </summary>
        private static string? FindTextShapeRecursive(Shape shape)
        {
            if (!string.IsNullOrEmpty(shape.Text?.Content))
            {
                return shape.Text.Content;
            }

            if (shape.Shapes != null)
            {
                foreach (var innerShape in shape.Shapes)
                {
                    var inner = FindTextShapeRecursive(innerShape);
                    if (!string.IsNullOrEmpty(inner))
                    {
                        return inner;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Cell names InheritBodyColors fills in, in this order.
        /// </summary>
        private static readonly string[] BodyColorCells = ["FillForegnd", "LineColor"];

        /// <summary>
        /// A ToSheet id not on the page gives null for that side, which CreateExportConnector
        /// treats as not connected.
        /// </summary>
        private static (Shape shapeTo, Shape shapeFrom) GetAdjacentShapes(Dictionary<string, Shape> shapes, Connect connectTo, Connect connectFrom)
        {
            shapes.TryGetValue(connectTo.ToSheet.ToString(), out var shapeTo);
            shapes.TryGetValue(connectFrom.ToSheet.ToString(), out var shapeFrom);
            return (shapeTo, shapeFrom);
        }

        /// <summary>
        /// Keeps X and flips Y against the page height so both ends use the same Y-down frame as
        /// node rectangles.
        /// </summary>
        private static (PointD sourcePoint, PointD targetPoint) GetSourceTargetPoints (Shape connectShape, Page page)
        {
            var beginX = connectShape.GetCellValue<double>("BeginX");
            var beginY = connectShape.GetCellValue<double>("BeginY");
            var endX = connectShape.GetCellValue<double>("EndX");
            var endY = connectShape.GetCellValue<double>("EndY");

            var sourcePoint = new PointD(beginX, page.Height - beginY);
            var targetPoint = new PointD(endX, page.Height - endY);
            return (sourcePoint, targetPoint);
        }

        /// <summary>
        /// The flag is the combined multi-page value from GetImportModel. When it is true, the map
        /// whose ParentNodeId is null, the overview map, keeps its ids so the link node ids stored
        /// in page maps still match. Every other map gets new GUIDs for all its nodes.
        /// </summary>
        private void RedefineIds(Dictionary<string, ExportMap> exportMaps, bool importAllPages)
        {
            foreach (var map in exportMaps)
            {
                if (!importAllPages || map.Value.ParentNodeId != null)
                {
                    foreach (var node in map.Value.Nodes)
                        RedefineNodeId(node, map.Value);
                }
            }
        }

        /// <summary>
        /// Connectors are rewritten first because they are matched by the old id. The lazy queries
        /// run one after the other, so a connector from a node to itself gets both ends updated.
        /// Children and callouts follow the new id, while children's ParentId keeps the old value
        /// until SetParentIds runs.
        /// </summary>
        private void RedefineNodeId(ExportNode node, ExportMap map)
        {
            var newId = Guid.NewGuid().ToString();
            if (map.Connectors != null)
            {
                var toConnectors = map.Connectors.Where(c => c.SourceNodeId == node.Id);
                var fromConnectors = map.Connectors.Where(c => c.TargetNodeId == node.Id);
                foreach (var c in toConnectors)
                {
                    c.SourceNodeId = newId;
                }
                foreach (var c in fromConnectors)
                {
                    c.TargetNodeId = newId;
                }
            }

            node.Id = newId;
            if (node.Children != null)
            {
                foreach (var childNode in node.Children)
                    RedefineNodeId(childNode, map);
            }

            if (node.Callouts != null)
            {
                foreach (var callout in node.Callouts)
                    callout.GroupId = node.Id;
            }
        }
    }
}
