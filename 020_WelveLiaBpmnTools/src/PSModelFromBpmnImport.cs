/*
 * Turns a BPMN 2.0 XML document into a PSImportModel made of ExportMaps, each holding a tree of
 * ExportNodes plus ExportConnectors. GetImportModel runs a fixed pipeline. It deserializes the
 * document with XSD validation and indexes diagram shapes and edges by their bpmnElement id. It
 * then builds a root map keyed by the Guid.Empty string, plus one map per nested non-event
 * subprocess when child maps are imported. Next it flattens every map into per-map indexes keyed
 * by the original BPMN ids, attaches annotation callouts, relocates data stores and gives every
 * node a fresh GUID. It then links child maps to their host nodes, rebuilds ParentIds, scales the
 * layout and creates connectors. The indexes keep their original-id keys even after node ids are
 * replaced, and the later steps rely on that.
 */
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections;

using WelveLia.BpmnTools.Helpers;
using WelveLia.BpmnTools.Schema;
using WelveLia.BpmnTools.Schema.Abstractions;
using WelveLia.BpmnTools.Schema.Elements.Activites;
using WelveLia.BpmnTools.Schema.Elements.Events;
using WelveLia.BpmnTools.Schema.Elements;
using WelveLia.BpmnTools.Schema.Elements.Events.Definitions;
using WelveLia.BpmnTools.Schema.Elements.Gateways;
using WelveLia.BpmnTools.Schema.Elements.Roads;
using WelveLia.BpmnTools.Schema.Extensions;
using WelveLia.BpmnTools.Schema.Elements.Flows;
using WelveLia.BpmnTools.Schema.Interfaces;
using WelveLia.PmmCore;
using WelveLia.PmmCore.Schema;
using WelveLia.PmmTools.Import;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Helpers;
using Group = WelveLia.BpmnTools.Schema.Abstractions.Group;
using Task = WelveLia.BpmnTools.Schema.Elements.Activites.Task;
using WelveLia.Shared;

namespace WelveLia.BpmnTools;

/// <summary>
/// Implements IImport. Apart from the static ReadFile and GetAllExportNodes helpers, all work goes
/// through GetImportModel, which calls the private steps in an order that later steps depend on.
/// </summary>
public class PSModelFromBpmnImport : IImport
{
    /// <summary>
    /// Compared with != against Path.GetExtension, so the check is case-sensitive and a name ending
    /// in ".BPMN" is rejected.
    /// </summary>
    private const string BPMN_EXTENSION = ".bpmn";
    /// <summary>
    /// Notation tag written on every created map and passed to Autoscaling and
    /// DefaultShapeSettings, so shape sizes and scaling follow BPMN rules.
    /// </summary>
    private const string NOTATION = "bpmn";

    /// <summary>
    /// Loads a whole .bpmn file into memory after two checks, each of which throws a plain
    /// Exception. The path must exist, and Path.Exists also accepts a directory, which then fails
    /// at File.Open. The extension must match exactly.
    /// </summary>
    public static byte[] ReadFile(string filePath)
    {
        if (!Path.Exists(filePath))
        {
            throw new Exception($"Файл {filePath} - не найден");
        }

        if (Path.GetExtension(filePath) != BPMN_EXTENSION)
        {
            throw new Exception($"Формат файла {Path.GetExtension(filePath)} не поддерживается");
        }

        using var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read);
        // The buffer is sized from the stream length, and ReadExactly fills it completely or
        // throws EndOfStreamException, so a partial array is never returned.
        var result = new byte[fileStream.Length];
        fileStream.ReadExactly(result);
        return result;
    }

    /// <summary>
    /// Convert XML in to models
    /// </summary>
    /// <param name="data">xml</param>
    /// <returns></returns>
    public PSImportModel GetImportModel(Stream data, bool importChildMap)
    {
        // The XmlSerializer result is cast with as, and every later step reads definitions
        // directly.
        var definitions = DeserializeDefinitions(data);

        // key = bpmnElementId, value = shape
        var shapesOnDiagram = GetShapesDictionary(definitions);
        
        // key = bpmnElementId, value = edge
        var edgesOnDiagram = GetEdgesDictionary(definitions);

        // key = Initial map id, value = map
        var maps = CreateMaps(definitions, shapesOnDiagram, out var flows, out var allTextAnnotations, out var innerSubProcessToParentElementId, importChildMap);

        // The subprocess-to-parent chain is kept only for files flagged IsBusinessStudio. For all
        // other files RedefineMaps can resolve a map host only by direct lookup, or else falls
        // back to a synthetic host on the root map.
        if (definitions.IsBusinessStudio == false)
        {
            innerSubProcessToParentElementId = null;
        }

        // key = initial mapId, value = Dictionary<initialNodeId, ExportNode>
        var allNodesOnMap = GetAllNodesOnMaps(maps);

        //добавляем к карте текстовые аннотации
        AddCalloutsOnMaps(allNodesOnMap, allTextAnnotations, shapesOnDiagram);

        //определяем к каким элементам привязаны data-объекты и перемещаем их в уровень элемента
        RedefineArtefacts(flows, allNodesOnMap, maps, shapesOnDiagram);

        // Flattens every map's index into one dictionary keyed by the original id. If the same id
        // appears in more than one map, only the first node found is kept here; the copies in
        // other maps are renamed later through the per-map indexes instead.
        var allExportNodesByInitialNodeId = allNodesOnMap
            .SelectMany(x => x.Value.Select(node => node.Value))
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, v => v.First());

        //Переопределяем ид элементов
        RedefineNodeId(allExportNodesByInitialNodeId, allNodesOnMap);

        // Runs after renaming, so each map's ParentNodeId, which still holds the original
        // subprocess id, is looked up by that key and replaced with the host node's new GUID.
        RedefineMaps(maps, allExportNodesByInitialNodeId, innerSubProcessToParentElementId);

        // Keeps allNodesOnMap limited to maps that are actually exported, so scaling and connector
        // lookup don't process a map that is no longer in maps.
        var maptoRemove = allNodesOnMap.Keys.Where(k => !maps.ContainsKey(k)).ToList();
        foreach (var i in maptoRemove)
        {
            allNodesOnMap.Remove(i);
        }

        //Автоалайн элементов по сетке
        ScaleMaps(allNodesOnMap, maps);

        //Заполняем connections
        AddConnectorsOnMaps(
            definitions.Collaboration?.MessageFlows,
            flows,
            allNodesOnMap,
            maps, 
            edgesOnDiagram,
            shapesOnDiagram
        );
        
        // Configuration is a default instance; the maps are passed on in the dictionary's
        // enumeration order.
        return new PSImportModel
        {
            Configuration = new Configuration(),
            Maps = maps.Select(x => x.Value).ToList(),
        };
    }

    /// <summary>
    /// Scales the layout only after every node has its final GUID and is in its final place in the
    /// tree.
    /// </summary>
    private static void ScaleMaps(
        Dictionary<string, Dictionary<string, ExportNode>> allNodesOnMap,
        Dictionary<string, ExportMap> maps
    )
    {
        foreach (var map in maps)
        {
            // Rebuilds ParentId from the tree itself for each top-level node. This overwrites the
            // original-id ParentIds set by ConvertToExportNode, as well as those of moved clones
            // and boundary events, with the new GUID of the actual containing node.
            map.Value.Nodes.ForEach(node =>
            {
                SetParentIds(node);
            });
        }
        foreach(var map in allNodesOnMap)
        {
            // Scaling receives every node of the map, nested ones included, flattened from the
            // per-map index. A node that exists only in the map tree and not in the index, such as
            // a synthetic host, is not in this list.
            Autoscaling.ScaleNodes(NOTATION, map.Value.Select(x => x.Value).ToList(), false);
        }
    }
    
    /// <summary>
    /// Moves data stores across maps. When a data association links a data store on one map to an
    /// element that only exists on another map, a copy of the store is placed next to that element,
    /// and the original is removed from its own map tree and index. Only nodes typed "dataStorage"
    /// or "dataStoreReference" are handled; data object references stay where they are.
    /// </summary>
    private static void RedefineArtefacts(
        IReadOnlyCollection<IFlow> additionalFlows,
        IReadOnlyDictionary<string, Dictionary<string, ExportNode>> allNodesOnMap,
        IReadOnlyDictionary<string, ExportMap> maps,
        IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram
    )
    {
        // With no flows at all there is nothing to link, so maps are left untouched.
        if (additionalFlows.Count == 0)
        {
            return;
        }
        
        var transformationArtefactsRef = new Dictionary<ExportNode, List<ExportNode>>();
        // Only associations with both ends set can link a store to an element.
        // AddDataFlowsFromElement fills in the element end beforehand.
        var transformationArtefactsWithDataAssociation = additionalFlows.Where(x =>
            !string.IsNullOrWhiteSpace(x.SourceRef) && !string.IsNullOrWhiteSpace(x.TargetRef));

        foreach (var map in allNodesOnMap
                     .Select(x => new
                     {
                         Key = x.Key,
                         Artefacts = x.Value.Where(a => a.Value.Type is "dataStorage" or "dataStoreReference")
                     })
        )
        {
            foreach (var artefact in map.Artefacts)
            {
                foreach (var flow in transformationArtefactsWithDataAssociation.Where(af =>
                             af.TargetRef == artefact.Value.Id || af.SourceRef == artefact.Value.Id))
                {
                    // Chooses the other end of the flow: when the store is the source, the element
                    // is the target, and the reverse.
                    var targetOrSourceElement = flow.SourceRef == artefact.Value.Id ? flow.TargetRef : flow.SourceRef;
                    
                    // If the element is on the same map as the store, the store stays where it is.
                    // Only links that cross maps trigger a move.
                    if (!allNodesOnMap[map.Key].TryGetValue(targetOrSourceElement, out var mapToMoveElement))
                    {
                        // The with expression makes a shallow copy. The clone keeps the store's Id
                        // and its ParentId, and ScaleMaps later resets that ParentId from the
                        // tree.
                        var artefactClone = artefact.Value with { };
                        
                        if (!transformationArtefactsRef.ContainsKey(artefact.Value))
                        {
                            transformationArtefactsRef.Add(artefact.Value, new List<ExportNode>([artefactClone]));
                        }
                        else
                        {
                            transformationArtefactsRef[artefact.Value].Add(artefactClone);
                        }
                        
                        // The destination is the first map whose index holds the linked element.
                        var mapFrom = allNodesOnMap
                            .FirstOrDefault(x => x.Value.ContainsKey(targetOrSourceElement));
                        
                        var elementAssociatedWithArtefact = mapFrom.Value[targetOrSourceElement];
                        var isArtefactOnDiagram = shapesOnDiagram.TryGetValue(artefact.Value.Id, out var artefactShape);
                        var isOnJoinedProcess = shapesOnDiagram.TryGetValue(targetOrSourceElement, out var mapToMoveElementShape);

                        // The offset needs diagram shapes for both the store and the element. If
                        // either is missing, the store is left on its original map.
                        if (!isArtefactOnDiagram || !isOnJoinedProcess || !shapesOnDiagram.TryGetValue(artefact.Value.Id, out var joinedShape))
                            continue;

                        // A store with no ParentId is a top-level node of the map. Otherwise it is
                        // detached from the parent's Children, and that parent is found through
                        // the original-id key still held in ParentId.
                        if (artefact.Value.ParentId == null)
                        {
                            maps[map.Key].Nodes.Remove(artefact.Value);
                        }
                        else
                        {
                            if (!allNodesOnMap[map.Key].TryGetValue(artefact.Value.ParentId, out var parentNode))
                                continue;
                    
                            parentNode.Children.Remove(artefact.Value);
                        }
                        
                        // Removing the store from the index keeps later steps from finding it on
                        // its old map, so connectors for it are built on the destination map
                        // instead.
                        allNodesOnMap[map.Key].Remove(artefact.Value.Id);
                        
                        // Keeps the store's offset from the element as drawn. Example: store shape
                        // at (300,200) and element shape at (250,150) give an offset of (50,50).
                        // If the element node sits at (40,60), the clone is placed at (90,110).
                        var diffX = artefactShape.Bounds.X - mapToMoveElementShape.Bounds.X;
                        var diffY = artefactShape.Bounds.Y - mapToMoveElementShape.Bounds.Y;

                        var nodeXNew = elementAssociatedWithArtefact.X + diffX;
                        var nodeYNew = elementAssociatedWithArtefact.Y + diffY;
                        
                        artefactClone.X = nodeXNew;
                        artefactClone.Y = nodeYNew;
                        
                        // The clone goes where the element is: at the map's top level if the
                        // element has no parent, otherwise into the parent's Children. If that
                        // parent isn't in the destination index, the clone is not placed anywhere.
                        if (elementAssociatedWithArtefact.ParentId == null)
                        {
                            maps[mapFrom.Key].Nodes.Add(artefactClone);
                            // The ContainsKey guard keeps a store linked to several elements on
                            // the same map from throwing on a duplicate key; each link still adds
                            // its own clone to the tree.
                            if (!allNodesOnMap[mapFrom.Key].ContainsKey(artefactClone.Id))
                                allNodesOnMap[mapFrom.Key].Add(artefactClone.Id, artefactClone);
                        }
                        else if (allNodesOnMap[mapFrom.Key].TryGetValue(elementAssociatedWithArtefact.ParentId, out var parentNodeToMove))
                        {
                            if (!allNodesOnMap[mapFrom.Key].ContainsKey(artefactClone.Id))
                                allNodesOnMap[mapFrom.Key].Add(artefactClone.Id, artefactClone);
                            
                            parentNodeToMove.Children.Add(artefactClone);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Добавление к карте элементов, под типом "callout", найденных в текстовых аннотациях TextAnnotation
    /// связанных Association с элементами карты, обернутыми в прямоугольник размера элемента.
    /// </summary>
    /// <param name="allNodesOnMap"></param>
    /// <param name="allTextAnnotations"></param>
    /// <param name="shapesOnDiagram"></param>
    private static void AddCalloutsOnMaps(
        Dictionary<string, Dictionary<string, ExportNode>> allNodesOnMap,
        IReadOnlyDictionary<string, List<TextCallout>> allTextAnnotations,
        IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram
    )
    {
        // Node lookups use the original ids, so this step must run before RedefineNodeId.
        foreach (var map in allNodesOnMap)
        {
            // выбираем прямоугольники, в которых потенциально могут находиться аннотации
            // роль таких прямоугольников для пула и лейнов играет лейт
            var rectanglesWhereCalloutsCouldBePlaced = map.Value.Select(x => x.Value)
                .Where(node => node.Type is "horizontalRoad" or "verticalRoad")
                .Select(road => new RectangleDto(road.Id, road.X, road.Y, road.Width, road.Height));
            
            //для каждой карты добавляем аннотации в соответствии с их координатами относительно прямоугольников с лейнами
            foreach (var node in map.Value )
            {
                // Only nodes drawn on the diagram get callouts; allTextAnnotations is keyed by the
                // id of the element an association points to.
                if (!shapesOnDiagram.TryGetValue(node.Value.Id, out _))
                    continue;
                
                if (!allTextAnnotations.ContainsKey(node.Key))
                    continue;
                   
                // Annotations without a diagram shape are skipped, because callout position and
                // size come straight from the annotation's shape bounds.
                foreach (var annotation in allTextAnnotations[node.Key])
                {
                    if (!shapesOnDiagram.TryGetValue(annotation.TextAnnotationId, out var annotationShape))
                        continue;
                        
                    // GroupId holds the original id of the smallest road containing the
                    // annotation's top-left corner, or null. RedefineNodeId later rewrites it to
                    // that road's new GUID.
                    var rectangleMostSuitsForAnnotationId = GetRectangleIdForPoint(
                        rectanglesWhereCalloutsCouldBePlaced,
                        annotationShape.Bounds.X,
                        annotationShape.Bounds.Y);
                    
                    //если аннотация уже имеет ссылку на групппу, то игнорируем BPMN стандартизованное расположение и сохраняем координаты аннотации на основании их местоположения в импортируемом файле
                    //если ссылки на группу нет, размещаем аннотацию там же, где указанно стандартом
                    node.Value.Callouts ??= [];
                    node.Value.Callouts.Add(
                        new ExportCallout() {
                            Value = annotation.Text,
                            X = annotationShape.Bounds.X, 
                            Y = annotationShape.Bounds.Y, 
                            Width = annotationShape.Bounds.Width, 
                            Height = annotationShape.Bounds.Height, 
                            Type = 0,
                            GroupId = rectangleMostSuitsForAnnotationId
                        });
                }
            }
        }
    }
    
    /// <summary>
    /// Поиск идентификатора пула или линейки, в котором может находиться аннотация, на основании ее координат.
    /// </summary>
    /// <param name="rectangles"></param>
    /// <param name="pointX"></param>
    /// <param name="pointY"></param>
    /// <returns></returns>
    private static string? GetRectangleIdForPoint(IEnumerable<RectangleDto>? rectangles, double pointX, double pointY)
    {
        // Returns the id of the smallest-area rectangle containing the point, so a lane wins over
        // the pool around it. Example: point (120,80) lies in a pool of 1000x400 (area 400000) and
        // a lane of 970x200 (area 194000), so the lane's id is returned. Null input, or no
        // rectangle containing the point, gives null.
        if (rectangles == null)
            return null;
    
        RectangleDto? smallestContainingRect = null;
        var smallestArea = double.MaxValue;

        foreach (var rect in rectangles)
        {
            if (!IsPointInsideRectangle(rect, pointX, pointY))
                continue;
            
            var area = rect.Width * rect.Height;
            // The comparison is strict, so when two containing rectangles have the same area, the
            // first one enumerated wins.
            if (!(area < smallestArea))
                continue;
            
            smallestArea = area;
            smallestContainingRect = rect;
        }

        return smallestContainingRect?.Id;
    }
    
    private static bool IsPointInsideRectangle(RectangleDto rect, double x, double y)
    {
        // All four edges are inclusive, so a point exactly on a border counts as inside.
        return x >= rect.X && x <= rect.X + rect.Width &&
               y >= rect.Y && y <= rect.Y + rect.Height;
    }
    
    /// <summary>
    /// Links each child map to the node that hosts it by rewriting ParentNodeId to that node's new
    /// GUID. The root map has no ParentNodeId and is skipped. The lookup order is: a direct lookup
    /// by the original id; then the BusinessStudio parent chain, from the innermost subprocess
    /// outwards; then a synthetic collapsed subprocess placed on the root map.
    /// </summary>
    private void RedefineMaps(
        Dictionary<string,ExportMap> maps,
        Dictionary<string, ExportNode> allNodesByInitialId,
        IReadOnlyDictionary<string, string>? innerSubProcessToParentElementId
    )
    {
        var rootMapKey = Guid.Empty.ToString();
        foreach (var map in maps)
        {
            if (map.Value.ParentNodeId == null)
                continue;

            ExportNode? parentInMap = null;
            // allNodesByInitialId is keyed by original BPMN ids, so ParentNodeId, still the
            // subprocess id from CreateMap, finds the host directly whenever that subprocess was
            // placed as a node.
            if (allNodesByInitialId.TryGetValue(map.Value.ParentNodeId, out var directHost) && directHost != null)
            {
                parentInMap = directHost;
            }
            else if (innerSubProcessToParentElementId != null
                     && !string.Equals(map.Key, rootMapKey, StringComparison.Ordinal))
            {
                // Внутренняя (BusinessStudio) карта: handle другой карты дополнительно хранит
                // invalid "BS_msName" — BPMN-spec идентификатора процесса, лишь отображаемое имя.
                // Поднимаемся по "уровням" до sub_process-хоста этой карты, чтобы привязать корень
                // карты внутри хоста, а не на корневой map (там элементы рисуются с координатой
                // внутреннего процесса без сдвига хоста — становятся в произвольном месте).
                foreach (var candidateHostId in EnumerateSubProcessHostCandidates(map.Value.ParentNodeId, innerSubProcessToParentElementId))
                {
                    if (allNodesByInitialId.TryGetValue(candidateHostId, out var resolvedHost) && resolvedHost != null)
                    {
                        parentInMap = resolvedHost;
                        break;
                    }
                }
            }

            if (parentInMap == null)
            {
                // If the root map is missing, the helper returns null and ParentNodeId keeps its
                // original id.
                var syntheticHost = GetOrCreateRootHostNodeForUnlinkedMap(maps, allNodesByInitialId, rootMapKey, map.Key, map.Value.Name);
                if (syntheticHost != null)
                    map.Value.ParentNodeId = syntheticHost.Id;
            }
            else
            {
                map.Value.ParentNodeId = parentInMap.Id;
            }
        }
    }

    /// <summary>
    /// Для карты, чей ParentNodeId не найден ни в графе, ни по стеку BudinessStudio-хендлов,
    /// создаем sub_process_collapsed-хост на корневой карте (Guid.Empty) — позиция мапы-владельца
    /// содержимого в Studio это layout-информация, которой в BPMN нет. Хост позиционируется ниже
    /// всего контента корневой карты, чтобы не перекрывать существующие элементы.
    /// </summary>
    private static ExportNode? GetOrCreateRootHostNodeForUnlinkedMap(
        Dictionary<string, ExportMap> maps,
        Dictionary<string, ExportNode> allNodesByInitialId,
        string rootMapKey,
        string mapKey,
        string? mapName)
    {
        // Creates or reuses a sub_process_collapsed host on the root map for a child map that has
        // no host. The host is registered in allNodesByInitialId under the map key, so a later
        // call with the same key gets the same node back. It is not added to the per-map indexes.
        if (!maps.TryGetValue(rootMapKey, out var rootMap))
            return null;

        // Only the first top-level horizontalRoad on the root map is used as the container.
        // Without one, the host is placed loose on the root map.
        var poolFromBothLanes = rootMap.Nodes.FirstOrDefault(n => n.Type == "horizontalRoad");

        // Если хост для этого mapKey уже создавался (другая карта ссылалась на тот же target), возвращаем его
        // вместо дубликата. Дополнительно: закрепляем существующий хост внутри pool-а, если он ещё висит на
        // root-level — мог быть создан до LaneSet-обработки на быссу-ветке, когда pool ещё не был найден.
        if (allNodesByInitialId.TryGetValue(mapKey, out var existingHost))
        {
            // A registered host is reused only if the same object is still in the root map's tree,
            // since the dictionary entry alone does not show that it was placed.
            var existsOnRoot = GetAllExportNodes(rootMap).Any(node => ReferenceEquals(node, existingHost));
            if (existsOnRoot)
            {
                // A reused host that is still at the top level is moved into the pool: X becomes
                // 48, Y goes below the pool's current children, and the pool is grown to fit.
                if (poolFromBothLanes is not null && existingHost.ParentId == null)
                {
                    rootMap.Nodes.Remove(existingHost);
                    poolFromBothLanes.Children ??= [];
                    existingHost.ParentId = poolFromBothLanes.Id;
                    existingHost.X = 48;
                    existingHost.Y = GetNextRelativePositionInPool(poolFromBothLanes);
                    poolFromBothLanes.Children.Add(existingHost);
                    ResizePoolContainsChildren(poolFromBothLanes);
                }
                return existingHost;
            }
        }

        // The size comes from the notation defaults for a collapsed subprocess, since no diagram
        // shape exists for this host. The caption falls back to the map key when the map name is
        // blank.
        var (width, height) = DefaultShapeSettings.GetSize(NOTATION, "sub_process_collapsed");
        var caption = string.IsNullOrWhiteSpace(mapName) ? mapKey : mapName;
        var parentId = poolFromBothLanes?.Id;

        double x;
        double y;
        if (poolFromBothLanes is not null)
        {
            const double padding = 48d;
            y = GetNextRelativePositionInPool(poolFromBothLanes);
            x = padding;
        }
        else
        {
            (x, y) = GetNextAbsolutePositionOnRoot(rootMap.Nodes);
        }

        // Gets a fresh GUID at once, because RedefineNodeId has already run and will not visit
        // this node.
        var hostNode = new ExportNode
            {
                Type = "sub_process_collapsed",
                Id = Guid.NewGuid().ToString(),
                ParentId = parentId,
                Children = [],
                Properties = [],
                Text = caption,
                TextPlacement = LabelPlacementType.Center,
                X = x,
                Y = y,
                Width = width,
                Height = height,
                Style = new Style(),
            };

        if (poolFromBothLanes is null)
        {
            rootMap.Nodes.Add(hostNode);
        }
        else
        {
            poolFromBothLanes.Children ??= [];
            poolFromBothLanes.Children.Add(hostNode);
            ResizePoolContainsChildren(poolFromBothLanes);
        }

        // An indexer assignment rather than Add, so an earlier entry under the same key is
        // replaced instead of throwing.
        allNodesByInitialId[mapKey] = hostNode;

        return hostNode;
    }

    /// <summary>
    /// Вычисляет позицию для хоста на корневой карте (уже без pool-а) так, чтобы он
    /// не накладывался на существующий контент и не уезжал в нулевой угол.
    /// </summary>
    private static (double X, double Y) GetNextAbsolutePositionOnRoot(IEnumerable<ExportNode> rootNodes)
    {
        // Uses the collection directly when it is already a list, so it is only enumerated once;
        // other sequences are copied first.
        var snapshot = rootNodes switch
        {
            IList<ExportNode> list => list,
            _ => rootNodes.ToList(),
        };

        const double defaultX = 48d;
        const double defaultY = 48d;

        // An empty root map puts the host at (48,48).
        if (snapshot.Count == 0)
        {
            return (defaultX, defaultY);
        }

        // Only top-level nodes are measured. Example: nodes with bottoms at 120 and 500 put the
        // host at (48,548).
        var lowestContentBottom = snapshot.Max(n => n.Y + n.Height);
        var nextY = lowestContentBottom + defaultY;
        return (defaultX, nextY);
    }

    /// <summary>
    /// Вычисляет позицию для нового элемента внутри pool-а: под всеми существующими children.
    /// X фиксированный (padding слева), Y следует под последним children с зазором 48.
    /// Если pool пуст — Y равно padding-у сверху.
    /// </summary>
    private static double GetNextRelativePositionInPool(ExportNode pool)
    {
        // A null Children list is treated as empty, which gives Y = 48.
        var children = pool.Children ?? [];
        const double defaultY = 48d;
        if (children.Count == 0)
        {
            return defaultY;
        }
        // Example: children with bottoms at 200 and 350 give Y = 350 + 48 = 398.
        var lowestChildBottom = children.Max(n => n.Y + n.Height);
        return lowestChildBottom + defaultY;
    }

    /// <summary>
    /// Расширяет pool при необходимости так, чтобы все его children с учетом свежих позиций
    /// поместились внутри. Вызывается после добавления хоста в pool.
    /// </summary>
    private static void ResizePoolContainsChildren(ExportNode pool)
    {
        // Only grows the pool, never shrinks it. The pool must reach the right and bottom edges of
        // its furthest children plus 48. Example: a child right edge of 900 makes the required
        // width 948, so a pool 800 wide becomes 948 and one 1000 wide stays 1000.
        var children = pool.Children ?? [];
        if (children.Count == 0)
            return;

        const double padding = 48d;
        var requiredWidth = children.Max(n => n.X + n.Width) + padding;
        var requiredHeight = children.Max(n => n.Y + n.Height) + padding;

        if (pool.Width < requiredWidth)
            pool.Width = requiredWidth;
        if (pool.Height < requiredHeight)
            pool.Height = requiredHeight;
    }

    /// <summary>
    /// Идём по "уровням" вложенности BudinessStudio-хендлов: самый внутренний sub_process,
    /// его ближайший sub_process-родитель, его родитель... Используется когда handle карты
    /// указывает на её Studio-name ("BS_" + maps[i]) вместо BPMN-spec идентификатора — в
    /// таком случае прямой lookup не находит хоста, и нужно подняться к реальному sub_process-хосту.
    /// </summary>
    private static IEnumerable<string> EnumerateSubProcessHostCandidates(
        string innerSubProcessBpmnId,
        IReadOnlyDictionary<string, string> immediateParentElementIdBySubProcessId)
    {
        // Yields the given subprocess id first, then each immediate parent from the map, until an
        // id has no entry or is empty. The visited set ends the walk if the parent chain loops.
        // Example: with C→B and B→A and no entry for A, the sequence is C, B, A.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var current = innerSubProcessBpmnId;

        while (!string.IsNullOrEmpty(current) && visited.Add(current))
        {
            yield return current;

            if (!immediateParentElementIdBySubProcessId.TryGetValue(current, out var next))
                yield break;

            current = next;
        }
    }
    
    /// <summary>
    /// Переопределяет идентификаторы узлов экспортной модели, присваивая каждому NEW Guid.
    /// Это необходимо для предотвращения коллизий идентификаторов узлов в разных контекстах.
    /// На вход метод принимает два словаря с ExportNode, его идентификатор должен меняться
    /// повсеместно, там откуда импортированы данные ExportNode.
    /// На текущий момент ВСЕ ExportNode содержатся в allNodesByInitialId и в allNodesOnMap,
    /// но могут оказаться те, что будут только в скоупе текущего метода, т.е. не все узлы
    /// могут оказаться в allNodesByInitialId и в allNodesOnMap, из-за этого инициализируем HashSet
    /// и проверяем через Add, новый объект или нет. Если же нет, то не трогаем переопределяем идентификатор.
    /// Текстовые аннотации (Callouts) ссылаются на свои группы по идентификатору через GroupId,
    /// поэтому GroupId также необходимо переопределить по той же логике.
    /// </summary>
    /// <param name="allNodesByInitialId"></param>
    /// <param name="allNodesOnMap"></param>
    /// <exception cref="InvalidOperationException"></exception>
    private static void RedefineNodeId(
        Dictionary<string, ExportNode> allNodesByInitialId,
        IReadOnlyDictionary<string, Dictionary<string, ExportNode>> allNodesOnMap
    )
    {
        // Replaces ids in three passes. First, every node in allNodesByInitialId gets a new GUID.
        // Second, any node object reached only through the per-map indexes gets one, matched by
        // reference so no object is renamed twice. Third, callout GroupIds are rewritten using the
        // same original-id keys. The dictionary keys are not changed.
        if (allNodesByInitialId is null)
        {
            throw new ArgumentNullException(nameof(allNodesByInitialId));
        }

        // Reference equality means two distinct node objects that share an original id each get
        // their own GUID.
        var processedNodes = new HashSet<ExportNode>(ReferenceEqualityComparer.Instance);

        foreach (var pair in allNodesByInitialId)
        {
            if (pair.Value is null)
            {
                throw new InvalidOperationException($"Node with initial ID '{pair.Key}' is null.");
            }

            pair.Value.Id = Guid.NewGuid().ToString();
            processedNodes.Add(pair.Value);
        }
            
        foreach (var map in allNodesOnMap.Values)
        {
            foreach (var node in map.Values)
            {
                if (processedNodes.Add(node))
                {
                    node.Id = Guid.NewGuid().ToString();
                }
            }
        }
        
        // Only callouts of nodes in allNodesByInitialId are visited. A GroupId whose original id
        // is not a key there keeps its old value.
        foreach (var node in allNodesByInitialId.Values)
        {
            if (node.Callouts is null)
                continue;
            
            foreach (var callout in node.Callouts)
            {
                if (callout.GroupId != null && allNodesByInitialId.TryGetValue(callout.GroupId, out var groupedNode))
                {
                    callout.GroupId = groupedNode.Id;
                }
            }
        }
    }

    /// <summary>
    /// Добавляет connectors between ExportNodes
    /// </summary>
    private static void AddConnectorsOnMaps(
        IEnumerable<IFlow>? messageFlows,
        IEnumerable<IFlow>? additionalFlows,
        Dictionary<string, Dictionary<string, ExportNode>> allNodesOnMap,
        IReadOnlyDictionary<string, ExportMap> maps,
        IReadOnlyDictionary<string, BPMNEdge> edgesOnDiagram,
        IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram
    )
    {
        // Builds connectors. Message flows and the collected process flows are combined, each flow
        // is placed on the single map that holds both of its ends, and flows crossing maps are
        // dropped. The node indexes are still keyed by original ids, so flow refs find the nodes
        // while the connector stores their new GUIDs.
        var flows = new List<IFlow>();
        if (messageFlows != null)
        {
            flows.AddRange(messageFlows); // Сообщения между ролями
        }
        if (additionalFlows != null)
        {
            flows.AddRange(additionalFlows); // Связи между нодами
        }
        
        // раскладываем все связи в карты коннекторов и необходимые ноды к коннекторам
        foreach (var flow in flows.Where(x => !string.IsNullOrWhiteSpace(x.SourceRef) && !string.IsNullOrWhiteSpace(x.TargetRef)))
        {
            var edgeBeencontainedOnDiagram = edgesOnDiagram.TryGetValue(flow.Id, out var innerEdge);
            var sourceElementBeencontainedOnDiagram = shapesOnDiagram.TryGetValue(flow.SourceRef, out var sourceShape);
            var targetElementBeencontainedOnDiagram = shapesOnDiagram.TryGetValue(flow.TargetRef, out var targetShape);
            
            //если с какого-либо уровня был пропущен edge или shape с одной из сторон связи, то не добавляем такой коннектор на диаграмму
            if (!edgeBeencontainedOnDiagram || !sourceElementBeencontainedOnDiagram || !targetElementBeencontainedOnDiagram)
                continue;
            
            //Находим карту, которой принадлежат source и target компоненты
            var mapKey = FindMapKeyByFlow(allNodesOnMap, flow);
            if (mapKey == null || !maps.TryGetValue(mapKey, out ExportMap? map))
            {
                continue;
            }
            if (!allNodesOnMap[mapKey].TryGetValue(flow.SourceRef, out var source) ||
                !allNodesOnMap[mapKey].TryGetValue(flow.TargetRef, out var target))
            {
                continue;
            }

            // В BPMN полный список путевых точек у Edge.Waypoints,
            // но первая и последняя точки идут с сырой привязкой к координатам элементов,
            // а они считались с отступом в 5px, поэтому сделан такой воркэраунд,
            // чтобы первная и последняя точки edge-а замапились к ближайшей avaliable-точке source-элемента (+смещение)
            var edgeFirstWaypoint = innerEdge?.Waypoints.FirstOrDefault();
            // The first and last edge waypoints are matched against each shape's bounds to choose
            // the connection point index and anchor at each end.
            var sourcePointIndex = ConnectionPointHelper.GetSourcePointIndex(edgeFirstWaypoint, sourceShape.Bounds);
            var edgeLastWaypoint = innerEdge?.Waypoints.LastOrDefault();
            var targetPointIndex = ConnectionPointHelper.GetTargetPointIndex(edgeLastWaypoint, targetShape.Bounds);

            var sourceAnchor = ExportConnectorAnchor.FromWaypoint(edgeFirstWaypoint, sourceShape.Bounds);

            var targetAnchor = ExportConnectorAnchor.FromWaypoint(edgeLastWaypoint, targetShape.Bounds);

            // The edge is known to exist at this point because the TryGetValue check above
            // succeeded.
            var relativeLabelPosition = GetRelativeLabelPosition(innerEdge!);
            var connector = new ExportConnector
            {
                Id = Guid.Empty, // генеим на беке
                Text = flow.Name ?? string.Empty,
                SourceNodeId = source.Id,
                TargetNodeId = target.Id,
                SourcePointIndex = sourcePointIndex,
                TargetPointIndex = targetPointIndex,
                SourceAnchor = sourceAnchor,
                TargetAnchor = targetAnchor,
                LineStyle = flow.Type,
            };

            // Data associations are drawn straight; all other flows are drawn stepped.
            connector.Type = flow is DataInputAssociation or DataOutputAssociation ? "straight" : "step";
            
            // Case order matters. A conditional sequence flow gets "rhomb" even when its source
            // has a default flow. Any other sequence flow whose source has a default flow gets
            // "crossed".
            connector.MarkerStart = flow switch
            {
                MessageFlow => "circle",
                DataInputAssociation or DataOutputAssociation => "line",
                SequenceAbstractFlow { ConditionExpressions.Count: > 0 } => "rhomb",
                SequenceAbstractFlow when source.IsDefaultStartSequence => "crossed",
                _ => string.Empty
            };
            
            connector.MarkerEnd = flow is MessageFlow
                ? "arrowEmpty"
                : (flow is DataInputAssociation || flow is DataOutputAssociation 
                    ? "arrowLine"
                    : "arrowclosed");
            
            connector.LabelPosition = relativeLabelPosition;

            // The waypoint calculation gets the whole node index of the map along with both ends
            // and the raw BPMN waypoints.
            connector.Waypoints = WaypointsHelper.Calculate(
                sourcePointIndex,
                source,
                targetPointIndex,
                target,
                innerEdge!.Waypoints,
                allNodesOnMap[mapKey]);
            
            map.Connectors ??= [];
            map.Connectors.Add(connector);
        }
    }
    
    /// <summary>
    /// Вернуть мапу, где содержатся blocks(ноды), между которыми идёт связь flow
    /// </summary>
    /// <param name="allNodesOnMap"></param>
    /// <param name="abstractFlow"></param>
    /// <returns></returns>
    private static string? FindMapKeyByFlow(
        Dictionary<string, Dictionary<string, ExportNode>> allNodesOnMap,
        IFlow abstractFlow
    )
    {
        // Returns the first map whose index contains both the source and target ids, or null when
        // no single map has both.
        foreach (var map in allNodesOnMap)
        {
            if (abstractFlow is not null
                && abstractFlow.TargetRef is not null
                && abstractFlow.SourceRef is not null
                && map.Value.ContainsKey(abstractFlow.SourceRef)
                && map.Value.ContainsKey(abstractFlow.TargetRef)
            )
            {
                return map.Key;
            }
        }

        return null;
    }

    /// <summary>
    /// Deserializes a Definitions graph while validating against the BPMN XSDs.
    /// </summary>
    private static Definitions? DeserializeDefinitions(Stream data)
    {
        // Серилзиация в Targets
        var taskAttributeOverrides = new XmlAttributes();
        // Each XmlAttributes set maps an XML element name to the concrete class XmlSerializer
        // should create for one member. Overrides replace any serialization attributes already
        // declared on that member.
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("task", typeof(Task)));
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("userTask", typeof(UserTask)));
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("serviceTask", typeof(ServiceTask)));
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("businessRuleTask", typeof(BusinessRuleTask)));
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("callActivity", typeof(CallActivity)));
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("scriptTask", typeof(ScriptTask)));
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("manualTask", typeof(ManualTask)));
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("sendTask", typeof(SendTask)));
        taskAttributeOverrides.XmlElements.Add(new XmlElementAttribute("receiveTask", typeof(ReceiveTask)));

        var groupOverrides = new XmlAttributes();
        groupOverrides.XmlElements.Add(new XmlElementAttribute("group", typeof(Group)));

        var gatewayAttributeOverrides = new XmlAttributes();
        gatewayAttributeOverrides.XmlElements.Add(new XmlElementAttribute("exclusiveGateway", typeof(ExclusiveGateway)));
        gatewayAttributeOverrides.XmlElements.Add(new XmlElementAttribute("inclusiveGateway", typeof(InclusiveGateway)));
        gatewayAttributeOverrides.XmlElements.Add(new XmlElementAttribute("complexGateway", typeof(ComplexGateway)));
        gatewayAttributeOverrides.XmlElements.Add(new XmlElementAttribute("eventBasedGateway", typeof(EventBasedGateway)));
        gatewayAttributeOverrides.XmlElements.Add(new XmlElementAttribute("parallelGateway", typeof(ParallelGateway)));
        
        var eventAttributeOverrides = new XmlAttributes();
        eventAttributeOverrides.XmlElements.Add(new XmlElementAttribute("startEvent", typeof(StartEvent)));
        eventAttributeOverrides.XmlElements.Add(new XmlElementAttribute("intermediateThrowEvent", typeof(IntermediateThrowEvent)));
        eventAttributeOverrides.XmlElements.Add(new XmlElementAttribute("intermediateCatchEvent", typeof(IntermediateCatchEvent)));
        eventAttributeOverrides.XmlElements.Add(new XmlElementAttribute("endEvent", typeof(EndEvent)));
        eventAttributeOverrides.XmlElements.Add(new XmlElementAttribute("boundaryEvent", typeof(BoundaryEvent)));
        
        var definitionAttributeOverrides = new XmlAttributes();
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("compensateEventDefinition", typeof(CompensateEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("conditionalEventDefinition", typeof(ConditionalEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("errorEventDefinition", typeof(ErrorEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("escalationEventDefinition", typeof(EscalationEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("linkEventDefinition", typeof(LinkEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("messageEventDefinition", typeof(MessageEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("signalEventDefinition", typeof(SignalEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("terminateEventDefinition", typeof(TerminateEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("timerEventDefinition", typeof(TimerEventDefinition)));
        definitionAttributeOverrides.XmlElements.Add(new XmlElementAttribute("cancelEventDefinition", typeof(CancelEventDefinition)));
        
        var definitionAttributeForTaskAndProcessOverrides = new XmlAttributes();
        definitionAttributeForTaskAndProcessOverrides.XmlElements.Add(new XmlElementAttribute("multiInstanceLoopCharacteristics", typeof(MultiInstanceLoopDefinition)));
        definitionAttributeForTaskAndProcessOverrides.XmlElements.Add(new XmlElementAttribute("standardLoopCharacteristics", typeof(StandardLoopDefinition)));
        
        var definitionAttributeForParticipantOverrides = new XmlAttributes();
        definitionAttributeForParticipantOverrides.XmlElements.Add(new XmlElementAttribute("participantMultiplicity", typeof(ParticipantMultiplicityDefinition)));
        
        var processAttributesAttributeOverrides = new XmlAttributes();
        processAttributesAttributeOverrides.XmlElements.Add(new XmlElementAttribute("subProcess", typeof(SubProcess)));
        processAttributesAttributeOverrides.XmlElements.Add(new XmlElementAttribute("transaction", typeof(Transaction)));
        processAttributesAttributeOverrides.XmlElements.Add(new XmlElementAttribute("adHocSubProcess", typeof(AdHocSubProcess)));
        
        var definitionsAttributesAttributeOverrides = new XmlAttributes();
        definitionsAttributesAttributeOverrides.XmlElements.Add(new XmlElementAttribute("process", typeof(Process)));
        
        var dataAssociationAttributeOverrides = new XmlAttributes();
        dataAssociationAttributeOverrides.XmlElements.Add(new XmlElementAttribute("dataInputAssociation", typeof(DataInputAssociation)));
        dataAssociationAttributeOverrides.XmlElements.Add(new XmlElementAttribute("dataOutputAssociation", typeof(DataOutputAssociation)));
        
        var taskDataAssociationAttributeOverrides = new XmlAttributes();
        taskDataAssociationAttributeOverrides.XmlElements.Add(new XmlElementAttribute("dataInputAssociation", typeof(DataInputAssociation)));
        taskDataAssociationAttributeOverrides.XmlElements.Add(new XmlElementAttribute("dataOutputAssociation", typeof(DataOutputAssociation)));
        
        var eventSubProcessDataAssociationAttributeOverrides = new XmlAttributes();
        eventSubProcessDataAssociationAttributeOverrides.XmlElements.Add(new XmlElementAttribute("dataInputAssociation", typeof(DataInputAssociation)));
        eventSubProcessDataAssociationAttributeOverrides.XmlElements.Add(new XmlElementAttribute("dataOutputAssociation", typeof(DataOutputAssociation)));

        // Overrides are keyed by declaring type and member name. For example, "Definition" on both
        // AbstractProcess and AbstractTask uses the same set for loop characteristics, while the
        // one on Participant uses the multiplicity set.
        var attrOverrides = new XmlAttributeOverrides();
        attrOverrides.Add(typeof(AbstractProcess), "Tasks", taskAttributeOverrides);
        attrOverrides.Add(typeof(AbstractProcess), "Gateways", gatewayAttributeOverrides);
        attrOverrides.Add(typeof(AbstractProcess), "Events", eventAttributeOverrides);
        attrOverrides.Add(typeof(AbstractEvent), "Definitions", definitionAttributeOverrides);
        attrOverrides.Add(typeof(AbstractProcess), "Processes", processAttributesAttributeOverrides);
        attrOverrides.Add(typeof(Definitions), "Processes", definitionsAttributesAttributeOverrides);
        attrOverrides.Add(typeof(AbstractProcess), "DataAssociations", dataAssociationAttributeOverrides);
        attrOverrides.Add(typeof(AbstractProcess), "Definition", definitionAttributeForTaskAndProcessOverrides);
        attrOverrides.Add(typeof(AbstractTask), "DataAssociations", taskDataAssociationAttributeOverrides);
        attrOverrides.Add(typeof(AbstractEvent), "DataAssociations", eventSubProcessDataAssociationAttributeOverrides);
        attrOverrides.Add(typeof(AbstractTask), "Definition", definitionAttributeForTaskAndProcessOverrides);
        attrOverrides.Add(typeof(AbstractProcess), "Groups", groupOverrides);
        attrOverrides.Add(typeof(Participant), "Definition", definitionAttributeForParticipantOverrides);

        // XSD Валидация
        var xmlSettings = new XmlReaderSettings {ValidationType = ValidationType.Schema };
        // Schema files are loaded from an XmlValidation folder under the application base
        // directory. Two files, BPMN20.xsd and Semantic.xsd, are registered for the same BPMN
        // MODEL namespace.
        var xmlValidationSchemaDirectory = Path.Combine(AppContext.BaseDirectory, "XmlValidation");
        xmlSettings.Schemas.Add("http://www.omg.org/spec/BPMN/20100524/MODEL", Path.Combine(xmlValidationSchemaDirectory, "BPMN20.xsd"));
        xmlSettings.Schemas.Add("http://www.omg.org/spec/BPMN/20100524/DI", Path.Combine(xmlValidationSchemaDirectory, "BPMNDI.xsd"));
        xmlSettings.Schemas.Add("http://www.omg.org/spec/DD/20100524/DC", Path.Combine(xmlValidationSchemaDirectory, "DC.xsd"));
        xmlSettings.Schemas.Add("http://www.omg.org/spec/DD/20100524/DI", Path.Combine(xmlValidationSchemaDirectory, "DI.xsd"));
        xmlSettings.Schemas.Add("http://www.omg.org/spec/BPMN/20100524/MODEL", Path.Combine(xmlValidationSchemaDirectory, "Semantic.xsd"));
        // Any validation problem whose message mentions "secondGuidField" is ignored. Every other
        // problem is rethrown from the handler, which stops deserialization.
        xmlSettings.ValidationEventHandler += (_, args) =>
        {
            if (args.Message.Contains("secondGuidField"))
                return;

            throw args.Exception;
        };
        
        // Validation happens while XmlSerializer reads through the validating reader, so an error
        // stops the import partway through the stream.
        using var reader = XmlReader.Create(data, xmlSettings);
        var serializer = new XmlSerializer(typeof(Definitions), attrOverrides);
        return serializer.Deserialize(reader) as Definitions;
    }

    private static Dictionary<string, BPMNShape> GetShapesDictionary(Definitions definitions)
    {
        // Collects shapes from every diagram plane into one index keyed by bpmnElement. When an
        // element is drawn on several planes, the first shape wins; CreateMaps lets a subprocess's
        // own diagram take precedence for that map.
        return definitions
            .BPMNDiagrams
            .Select(x => x.Plane)
            .SelectMany(x => x.BPMNShapes)
            .GroupBy(x => x.BpmnElement)
            .ToDictionary(x => x.Key, v => v.First());
    }

    private static Dictionary<string, BPMNEdge> GetEdgesDictionary(Definitions definitions)
    {
        return definitions
            .BPMNDiagrams
            .Select(x => x.Plane)
            .SelectMany(x => x.BPMNEdges)
            .GroupBy(x => x.BpmnElement)
            .ToDictionary(x => x.Key, v => v.First());
    }
    
    /// <summary>
    /// ParentNodeId holds the original id of the subprocess that owns the map; RedefineMaps later
    /// swaps it for the host node's GUID. Name starts empty and Nodes starts as a new list.
    /// </summary>
    private static ExportMap CreateMap(string? parentNodeId = null) =>
        new()
        {
            Notation = NOTATION,
            PaperEnabled = false,
            Name = string.Empty,
            Nodes = [],
            ParentNodeId = parentNodeId,
        };

    private static IEnumerable<T> GetFilteredElements<T>(
        IEnumerable<T>? elements,
        ICollection<string>? filterData = null,
        Func<IBpmnElement, bool>? boundsComparer = null
    ) where T : IBpmnElement
    {
        // An element is kept if boundsComparer returns true or filterData contains its id. A
        // missing comparer or a missing filter counts as true, so filtering applies only when both
        // are given. Example: with a lane's refs as filter and a shape-inside-lane comparer, an
        // element passes if it is listed or if it is drawn inside the lane. A null element list
        // gives an empty sequence.
        return elements?.Where(x => (boundsComparer?.Invoke(x) ?? true) || (filterData?.Contains(x.Id) ?? true))
               ?? Array.Empty<T>();
    }

    /// <summary>
    /// Артефакты процесса (хранилища и объекты данных), которые находятся на диаграмме вне всех пулов участников
    /// </summary>
    private static List<ExportNode> GetArtifactsOutOfPool(
        AbstractProcess abstractProcess,
        IEnumerable<Participant> participants,
        IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram,
        out List<IFlow> flows
    )
    {
        // Finds data stores and data objects whose top-left corner lies in none of the given
        // pools. These become top-level root nodes, and their data associations are returned
        // through flows. Artefacts without a diagram shape are skipped.
        var result = new List<ExportNode>();
        flows = [];
        var artefactsOutOfPool = new List<IBpmnElement>();

        foreach (var artefact in GetArtefactBpmnElements(abstractProcess))
        {
            if (!shapesOnDiagram.TryGetValue(artefact.Id, out var artefactShape))
                continue;

            var isOutOfPools = true;
            foreach (var participant in participants)
            {
                // Only pools with a diagram shape count, and the containment test uses the
                // artefact's top-left point against the pool bounds, edges inclusive.
                if (shapesOnDiagram.TryGetValue(participant.Id, out var poolShape)
                    && artefact.Id != poolShape.BpmnElement
                    && artefactShape.Bounds.X >= poolShape.Bounds.X
                    && artefactShape.Bounds.X <= poolShape.Bounds.X + poolShape.Bounds.Width
                    && artefactShape.Bounds.Y >= poolShape.Bounds.Y
                    && artefactShape.Bounds.Y <= poolShape.Bounds.Y + poolShape.Bounds.Height)
                {
                    isOutOfPools = false;
                    break;
                }
            }

            if (isOutOfPools)
                artefactsOutOfPool.Add(artefact);
        }

        foreach (var artefact in artefactsOutOfPool)
        {
            var node = ConvertToExportNode(artefact, null, shapesOnDiagram);
            if (node is null)
                continue;

            AddDataFlowsFromElement(flows, artefact);
            result.Add(node);
        }

        return result;
    }

    /// <summary>
    /// Converts collaboration-level groups to top-level nodes. A group's text is replaced by the
    /// value of the category whose value id matches the group's CategoryValueRef; otherwise it
    /// keeps the element name set during conversion.
    /// </summary>
    private static List<ExportNode> CreateGroupsFromCollaboration(
        List<Group> groups,
        IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram,
        List<Category> categories
    )
    {
        var result = new List<ExportNode>();
        foreach (var group in groups)
        {
            var node = ConvertToExportNode(group, null, shapesOnDiagram);
            if (node is null)
                continue;

            var category = categories.FirstOrDefault(c => c.CategoryValue?.Id == group.CategoryValueRef);
            if (category != null)
            {
                node.Text = category.CategoryValue.Value;
            }

            result.Add(node);
        }

        return result;
    }

    /// <summary>
    /// Создает узлы одного уровня процесса (с вложенными подпроцессами и транзакциями) и собирает их связи
    /// </summary>
    private static List<ExportNode> CreateNodesOnLayer(
        AbstractProcess process,
        string? parentId,
        IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram,
        out List<IFlow> flows,
        List<Category> categories,
        List<string>? filterData = null,
        bool importChildMap = true
    )
    {
        // Converts one process level to nodes and collects the flows found along the way. An
        // element is taken if it is listed in filterData or its shape lies within parentId's
        // shape. When filterData is null, every element passes.
        var nodes = new List<ExportNode>();
        flows = [];

        var elements = GetBpmnElements(process, filterData, element =>
        {
            var elementShape = shapesOnDiagram.GetValueOrDefault(element.Id);
            var parentShape = shapesOnDiagram.GetValueOrDefault(parentId ?? string.Empty);
            if (elementShape is null || parentShape is null)
                return false;

            return elementShape.Bounds.Within(parentShape.Bounds);
        });

        // Start events inside an event subprocess are flagged so they can be drawn as
        // event-subprocess starts.
        if (process is SubProcess && process.TriggeredByEvent)
        {
            foreach (var startEvent in elements.OfType<StartEvent>())
            {
                startEvent.IsForEventSubProcess = true;
            }
        }

        // события обрабатываем последними, чтобы граничные события нашли узлы, к которым прикреплены
        foreach (var element in elements.ToList().OrderBy(e => e is AbstractEvent))
        {
            if (element is AbstractEvent { AttachedToRef: not null } abstractEvent)
            {
                // A boundary event becomes a child of its host node. If the host is not on this
                // layer, the event is dropped.
                var attachedNode = nodes.FirstOrDefault(n => n.Id == abstractEvent.AttachedToRef);
                if (attachedNode is null)
                    continue;

                var boundaryNode = ConvertToExportNode(element, parentId, shapesOnDiagram, filterData);
                if (boundaryNode is not null)
                {
                    attachedNode.Children.Add(boundaryNode);
                }

                continue;
            }

            // A subprocess is drawn inline, with its content as children, when child maps are not
            // imported or when it is an event subprocess. Otherwise it falls through to plain
            // conversion, and its content is built on its own map in CreateMaps.
            if (element is SubProcess subProcess && (!importChildMap || subProcess.TriggeredByEvent))
            {
                var subProcessNode = ConvertToExportNode(subProcess, parentId, shapesOnDiagram, filterData);
                if (subProcessNode is null)
                    continue;

                // The nested call passes this layer's parentId and no filter, so every element of
                // the subprocess is taken.
                subProcessNode.Children = CreateNodesOnLayer(subProcess, parentId, shapesOnDiagram, out var subProcessFlows, categories, importChildMap: importChildMap);
                if (subProcessNode.Type != "event_sub_process")
                {
                    // A collapsed shape is enlarged by Autoscaling so it can hold the children now
                    // drawn inside it, and the node type becomes "sub_process". Event subprocesses
                    // keep their type.
                    if (shapesOnDiagram.TryGetValue(subProcessNode.Id, out var subProcessShape) && subProcessShape != null && !subProcessShape.IsExpanded)
                    {
                        Autoscaling.ScaleCollapsedSubProcessToExpanded(subProcessNode, 30d);
                    }

                    subProcessNode.Type = "sub_process";
                }

                // The subprocess's own sequence flows are added here, because the parent process's
                // flow list only holds flows of its own level.
                flows.AddRange(subProcess.SequenceFlows);
                flows.AddRange(subProcessFlows);
                AddDataFlowsFromElement(flows, subProcess);
                nodes.Add(subProcessNode);
                continue;
            }

            if (element is Transaction transaction)
            {
                var transactionNode = ConvertToExportNode(transaction, parentId, shapesOnDiagram, filterData);
                if (transactionNode is null)
                    continue;

                // Transactions are always drawn inline with their content as children, whatever
                // importChildMap is set to.
                transactionNode.Children = CreateNodesOnLayer(transaction, parentId, shapesOnDiagram, out var transactionFlows, categories, importChildMap: importChildMap);
                flows.AddRange(transaction.SequenceFlows);
                flows.AddRange(transactionFlows);
                AddDataFlowsFromElement(flows, transaction);
                nodes.Add(transactionNode);
                continue;
            }

            if (element is DataObjectRef dataObjectRef)
            {
                // The collection flag is copied from the data object the reference points to,
                // searched only in this process level's DataObjects.
                var dataObject = process.DataObjects.FirstOrDefault(d => d.Id == dataObjectRef.DataObjectRefId);
                if (dataObject != null)
                {
                    dataObjectRef.IsCollection = dataObject.IsCollection;
                }
            }

            var node = ConvertToExportNode(element, parentId, shapesOnDiagram, filterData);
            if (node is null)
                continue;

            if (element is Group group)
            {
                var category = categories.FirstOrDefault(c => c.CategoryValue?.Id == group.CategoryValueRef);
                if (category != null)
                {
                    node.Text = category.CategoryValue.Value;
                }
            }

            AddDataFlowsFromElement(flows, element);
            nodes.Add(node);
        }

        if (filterData != null)
        {
            // Ids of the top-level nodes placed here are removed from the list passed in, so a
            // caller holding that same list sees only ids not yet placed.
            nodes.ForEach(x => filterData.Remove(x.Id));
        }

        return nodes;
    }

    private static IEnumerable<IBpmnElement> GetBpmnElements(
        AbstractProcess? process,
        ICollection<string>? filterData = null,
        Func<IBpmnElement, bool>? boundsComparer = null
    )
    {
        // Elements are concatenated in a fixed order: tasks, gateways, data stores, data objects,
        // events, groups, nested processes, then I/O specification inputs and outputs. The result
        // is lazy, so the filter runs each time it is enumerated.
        IEnumerable<IBpmnElement> tasks = GetFilteredElements(process?.Tasks, filterData, boundsComparer);
        return tasks
            .Concat(GetFilteredElements(process?.Gateways, filterData, boundsComparer))
            .Concat(GetFilteredElements(process?.DataStoreRefs, filterData, boundsComparer))
            .Concat(GetFilteredElements(process?.DataObjectRefs, filterData, boundsComparer))
            .Concat(GetFilteredElements(process?.Events, filterData, boundsComparer))
            .Concat(GetFilteredElements(process?.Groups, filterData, boundsComparer))
            .Concat(GetFilteredElements(process?.Processes, filterData, boundsComparer))
            .Concat(GetFilteredElements(process?.InputOutputSpecification?.DataInputs, filterData, boundsComparer))
            .Concat(GetFilteredElements(process?.InputOutputSpecification?.DataOutputs, filterData, boundsComparer));
    }

    private static IEnumerable<IBpmnElement> GetArtefactBpmnElements(AbstractProcess? process)
    {
        // Returns data store and data object references unfiltered; both callers then test their
        // shapes against pool or lane bounds.
        IEnumerable<IBpmnElement> dataStores = GetFilteredElements(process?.DataStoreRefs);
        return dataStores.Concat(GetFilteredElements(process?.DataObjectRefs));
    }

    /// <summary>
    /// Привязывает ассоциации данных элемента к самому элементу и добавляет их в список связей
    /// </summary>
    private static void AddDataFlowsFromElement(List<IFlow> flows, IBpmnElement element)
    {
        // Data associations nested under an element leave that element's end unset. Output
        // associations get it as their source and input associations as their target. Example: a
        // task T1 holding an input association whose source is DS1 gets TargetRef = T1. The
        // associations are changed in place and then added to flows.
        if (element is not IDataAssociation { DataAssociations: not null } elementWithAssociations)
            return;

        foreach (var dataAssociation in elementWithAssociations.DataAssociations)
        {
            switch (dataAssociation)
            {
                case DataOutputAssociation:
                    dataAssociation.SourceRef = element.Id;
                    break;
                case DataInputAssociation:
                    dataAssociation.TargetRef = element.Id;
                    break;
            }
        }

        flows.AddRange(elementWithAssociations.DataAssociations);
    }

    /// <summary>
    /// Flattens a map's node tree depth-first with an explicit stack, including the top-level nodes
    /// and all nested children. Null Children lists are skipped.
    /// </summary>
    public static IEnumerable<ExportNode> GetAllExportNodes(ExportMap exportMap)
    {
        var result = new List<ExportNode>();
        var stack = new Stack<ExportNode>();
        foreach (var node in exportMap.Nodes)
        {
            stack.Push(node);
        }

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            result.Add(current);
            if (current.Children == null)
                continue;

            foreach (var child in current.Children)
            {
                stack.Push(child);
            }
        }

        return result;
    }


    /// <summary>
    /// Создает множество Maps по распарсенной модели definitions
    /// Инициализирует связи между ограниченными областями (пулы, лейны и subProcess-ы)
    /// </summary>
    /// <param name="definitions"></param>
    /// <param name="importChildMap"></param>
    /// <returns></returns>
    private Dictionary<string, ExportMap> CreateMaps(
        Definitions definitions,
        IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram,
        out List<IFlow> flows,
        out Dictionary<string, List<TextCallout>> allTextAnnotations,
        out IReadOnlyDictionary<string, string>? innerSubProcessToParentElementId,
        bool importChildMap)
    {
        // Builds every ExportMap. The root map, keyed by Guid.Empty's string, holds either the
        // collaboration's pools or the first process's content. When importChildMap is set, each
        // nested non-event subprocess gets its own map keyed by its id. All flows and annotation
        // links found on the way come back through the out parameters.
        var maps = new Dictionary<string, ExportMap>();
        flows = [];
        allTextAnnotations = new Dictionary<string, List<TextCallout>>();
        innerSubProcessToParentElementId = null;

        //Точка входа - создаем root-карту
        var rootMap = CreateMap();
        maps[Guid.Empty.ToString()] = rootMap;

        //Одна карта в процессе - по 4.1 спецификации BPMN
        //Карта - ориентированная на процесс. Все карты должны иметь уникальные идентификаторы
        var firstDiagram = definitions.BPMNDiagrams.FirstOrDefault();
        // Empty pools are grouped by diagram only when child maps are imported. Otherwise every
        // empty pool in the collaboration is placed on the root map.
        var emptyPoolParticipantsByDiagram = importChildMap
            ? GetEmptyPoolParticipantsByDiagram(definitions)
            : new Dictionary<string, List<Participant>>();
        //коллаборация---
        if (firstDiagram != null && definitions.Collaboration?.Id == firstDiagram.Plane.BpmnElement)
        {
            foreach (var participant in definitions.Collaboration.Participants)
            {
                var child = ConvertToExportNode(participant, null, shapesOnDiagram);
                if (child is null)
                {
                    continue;
                }

                // A participant whose ProcessRef matches no process becomes an "emptyPool" root
                // node. With child maps imported, this happens only if it is drawn on the first
                // diagram; otherwise it is not placed.
                if (definitions.Processes.All(p => p.Id != participant.ProcessRef))
                {
                    if (!importChildMap
                        || (emptyPoolParticipantsByDiagram.TryGetValue(firstDiagram.Plane.BpmnElement, out var participants)
                            && participants.Any(pool => pool.Id == participant.Id)))
                    {
                        child.Type = "emptyPool";
                        rootMap.Nodes.Add(child);
                    }
                    continue;
                }

                //найти по id participant-а процесс, ограниченный ресурсом, как пула, лейна или подпроцесса
                //если процесс не найден - связь с ресурсом некорректная, скипаем
                var childAbstractProcess = definitions.Processes.FirstOrDefault(pr => pr.Id == participant.ProcessRef);
                if (childAbstractProcess is null)
                {
                    continue;
                }
                
                //добавление ограниченного пространства, пула, на карту
                rootMap.Nodes.Add(child!);
                
                // собираем id объектов разных типов по порядку, чтобы при рассчете позиции на карте рендер
                // корректно находил их вложенность
                var nodeIds = GetNodeIds(childAbstractProcess).ToHashSet();

                // ограничиваем связи между пулами лейнами и подпроцессами
                child!.Children ??= [];
                if (childAbstractProcess.LaneSet != null && childAbstractProcess.LaneSet.Lanes.Count > 0)
                {
                    //операция  назначения lane-ов и узлов, что попали в область где содержатся пулы и лейны
                    foreach (var lane in childAbstractProcess.LaneSet.Lanes)
                    {
                        var laneNode = ProcessLanesRecursively(lane, child.Id, childAbstractProcess, shapesOnDiagram, nodeIds, out var laneFlows, definitions.Categories, importChildMap);
                        if (laneNode is not null)
                            child.Children.Add(laneNode);
                        flows.AddRange(laneFlows);
                    }
                    // на этом этапе проверям потенциально связанные участники, связанные с этими процессами
                    var participants = definitions.Collaboration.Participants.Where(p => p.ProcessRef == childAbstractProcess.Id);
                    // складываем
                    var artefactOutOfPools = GetArtifactsOutOfPool(childAbstractProcess, participants, shapesOnDiagram, out var dataFlows);
                    rootMap.Nodes.AddRange(artefactOutOfPools);
                    if (nodeIds.Count > 0)
                    {
                        // The leftover ids, minus artefacts already placed outside pools, are
                        // built with no parent. No shape is found for the empty key, so the bounds
                        // test fails and only listed ids are taken.
                        var nodesOutOfPool = CreateNodesOnLayer(childAbstractProcess, null, shapesOnDiagram, out var flowsOutOfPool, definitions.Categories,
                            nodeIds.Where(id => artefactOutOfPools.All(a => a.Id != id)).ToList(), importChildMap);

                        rootMap.Nodes.AddRange(nodesOutOfPool);
                        flows.AddRange(flowsOutOfPool);
                    }
                    flows.AddRange(dataFlows);
                }
                else
                {
                    // Without lanes, the process content goes straight into the pool node, and the
                    // bounds test uses the pool's shape.
                    child!.Children = CreateNodesOnLayer(childAbstractProcess, participant.Id, shapesOnDiagram, out var nodeFlows, definitions.Categories, importChildMap: importChildMap);
                    flows.AddRange(nodeFlows);
                }
                
                flows.AddRange(childAbstractProcess.SequenceFlows);

                //текстовые аннотации элементов, ограниченных ресурсами (sub_process, lane, pool)
                AddTextAnnotationFromLayer(allTextAnnotations, childAbstractProcess.Associations, childAbstractProcess.TextAnnotations,  []);
            }
            
            //группы для нод, ограниченных ресурсами
            var groups = CreateGroupsFromCollaboration(definitions.Collaboration.Groups, shapesOnDiagram, definitions.Categories);
            rootMap.Nodes.AddRange(groups);

            //общие текстовые аннотации из collaboration
            AddTextAnnotationFromLayer(allTextAnnotations, definitions.Collaboration.Associations, definitions.Collaboration.TextAnnotations, []);
        }
        else
        //здесь определяется обработка без рамок lane и pool
        {
            // Without a collaboration on the first diagram, only the first process is drawn on the
            // root map.
            var rootProcess = definitions.Processes.FirstOrDefault();
            if (rootProcess is not null)
            {
                rootMap.Nodes = CreateNodesOnLayer(rootProcess, null, shapesOnDiagram, out var nodeFlows, definitions.Categories, importChildMap: importChildMap);
                flows.AddRange(rootProcess.SequenceFlows);
                flows.AddRange(nodeFlows);
                
                List<Association> associations;
                List<TextAnnotation> textAnnotations;

                // With child maps, the root map takes only the root process's annotations, since
                // each inner map adds its own later. Without them, subprocess content is drawn
                // inline on the root, so annotations from every nested subprocess are merged in.
                if (importChildMap)
                {
                    //текстовые аннотации из связанных объектов оттображаемого процесса
                    associations = rootProcess.Associations;
                    textAnnotations = rootProcess.TextAnnotations;
                }
                else
                {
                    //текстовые аннотации из процессов
                    var innerMapsAll = GetInnerMaps(definitions.Processes);
                    associations = rootProcess.Associations
                        .Concat(innerMapsAll
                            .Maps
                            .SelectMany(s => s.Value.Associations))
                        .ToList();
                    textAnnotations = rootProcess.TextAnnotations
                        .Concat(innerMapsAll
                            .Maps
                            .SelectMany(s => s.Value.TextAnnotations))
                        .ToList();
                }

                AddTextAnnotationFromLayer(allTextAnnotations, associations, textAnnotations, []);
            }
        }

        // Inner maps are always discovered, but they are only turned into maps, and the parent
        // chain is only passed out, when child maps are imported.
        var innerMaps = GetInnerMaps(definitions.Processes);
        if (importChildMap)
        {
            innerSubProcessToParentElementId = innerMaps.ImmediateParentElementIdBySubProcessId;
            foreach (var map in innerMaps.Maps)
            {
                var exportMap = CreateMap(map.Key);
                exportMap.Name = map.Value.Name?.Trim();

                // A subprocess may have its own diagram. Its shapes override the global index for
                // this map only, because the global index keeps the first shape per element, which
                // may be the collapsed shape on the parent diagram.
                var definitionDiagram = definitions.BPMNDiagrams.FirstOrDefault(d => d.Plane.BpmnElement == map.Key);

                //позиционируем только внутренние элементы, пулы не рисуются на диаграмме в виде BPMNShape
                IReadOnlyDictionary<string, BPMNShape> mapShapesOnDiagram;

                if (definitionDiagram != null && definitionDiagram.Plane.BPMNShapes.Count > 0)
                {
                    var enrichedShapesOnDiagram = new Dictionary<string, BPMNShape>(shapesOnDiagram);
                    foreach (var shapeOnDiagram in definitionDiagram.Plane.BPMNShapes)
                    {
                        enrichedShapesOnDiagram[shapeOnDiagram.BpmnElement] = shapeOnDiagram;
                    }

                    mapShapesOnDiagram = enrichedShapesOnDiagram;
                }
                else
                {
                    mapShapesOnDiagram = shapesOnDiagram;
                }

                if (map.Value.LaneSet != null && map.Value.LaneSet.Lanes.Count > 0)
                {
                    // The lane set needs its own diagram shape. Without one, the whole map is
                    // skipped and never added to maps.
                    var exportNode = ConvertToExportNode(map.Value.LaneSet, null, mapShapesOnDiagram);
                    if (exportNode is null)
                    {
                        continue;
                    }

                    exportMap.Nodes.Add(exportNode);

                    // собираем id объектов разных типов по порядку, чтобы при рассчете позиции на карте рендер
                    // корректно находил их вложенность
                    var nodeIds = GetNodeIds(map.Value).ToHashSet();

                    foreach (var lane in map.Value.LaneSet.Lanes)
                    {
                        var laneNode = ProcessLanesRecursively(lane, exportNode.Id, map.Value, mapShapesOnDiagram, nodeIds, out var nodeFlows, definitions.Categories, importChildMap: importChildMap);
                        if (laneNode is not null)
                            exportNode.Children?.Add(laneNode);
                        flows.AddRange(nodeFlows);
                    }

                    // Elements not placed in any lane are added to the map's top level, using the
                    // same filter-by-ids rule as for pools.
                    if (nodeIds.Count > 0)
                    {
                        var nodesOutOfPool = CreateNodesOnLayer(map.Value, null, mapShapesOnDiagram, out var flowsOutOfPool, definitions.Categories, nodeIds.ToList(), importChildMap: importChildMap);

                        exportMap.Nodes.AddRange(nodesOutOfPool);
                        flows.AddRange(flowsOutOfPool);
                    }
                }
                else
                {
                    exportMap.Nodes = CreateNodesOnLayer(map.Value, null, mapShapesOnDiagram, out var nodeFlows, definitions.Categories, importChildMap: importChildMap);
                    flows.AddRange(nodeFlows);
                }

                // The empty-pool grouping is keyed by diagram plane element, so this finds pools
                // drawn on the diagram whose plane references this subprocess.
                if (emptyPoolParticipantsByDiagram.TryGetValue(map.Value.Id, out var mapParticipants))
                {
                    foreach (var participant in mapParticipants)
                    {
                        var emptyPoolNode = ConvertToExportNode(participant, null, mapShapesOnDiagram);
                        if (emptyPoolNode is null)
                        {
                            continue;
                        }

                        emptyPoolNode.Type = "emptyPool";
                        exportMap.Nodes.Add(emptyPoolNode);
                    }
                }
                
                // Stored under the subprocess id, which is also the ParentNodeId set through
                // CreateMap, so RedefineMaps can match the map with its host node.
                maps[map.Value.Id] = exportMap;

                AddTextAnnotationFromLayer(allTextAnnotations, map.Value.Associations, map.Value.TextAnnotations, [map.Key]);
                
                flows.AddRange(map.Value.SequenceFlows);
            }
        }

        return maps;
    }

    private static void AddTextAnnotationFromLayer(
        IDictionary<string, List<TextCallout>> allTextAnnotation,
        IEnumerable<Association> associations,
        IEnumerable<TextAnnotation> textAnnotations,
        List<string> parentChain
    )
    {
        // Each association is read in both directions, because the annotation may be either its
        // source or its target. The other end becomes the key under which the callout is stored.
        // Example: source Task_1 and target TextAnnotation_1 give an entry under Task_1 from the
        // second direction. Ends that are not annotations of this layer are skipped.
        foreach (var anyRef in associations
                     .Select(x => new List<dynamic>
                     {
                         new { Reference = x.SourceRef, Target = x.TargetRef, AssociationId = x.Id },
                         new { Reference = x.TargetRef, Target = x.SourceRef, AssociationId = x.Id }
                     })
                     .SelectMany(x => x)
                 )
        {
            var anyAnnotation = textAnnotations.FirstOrDefault(x => x.Id == anyRef.Reference);

            if (anyAnnotation is null)
                continue;

            if (!allTextAnnotation.ContainsKey(anyRef.Target))
                allTextAnnotation.Add(anyRef.Target, new List<TextCallout>());

            allTextAnnotation[anyRef.Target].Add(new TextCallout(anyAnnotation.Id, anyAnnotation.Text, anyRef.AssociationId, parentChain));
        }
    }

    /// <summary>
    /// Создать ExportNode с иерархией вложенных объектов для Lane
    /// </summary>
    /// <param name="lane"></param>
    /// <param name="parentId"></param>
    /// <param name="abstractProcess"></param>
    /// <param name="shapesOnDiagram"></param>
    /// <param name="nodeIds"></param>
    /// <param name="allDataFlows"></param>
    /// <param name="importChildMap"></param>
    /// <returns></returns>
    private static ExportNode? ProcessLanesRecursively(
        Lane lane,
        string? parentId,
        AbstractProcess abstractProcess,
        IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram,
        ICollection<string> nodeIds,
        out List<IFlow> allDataFlows,
        List<Category> categories,
        bool importChildMap
    )
    {
        // Builds a lane node with its nested lanes, or with its flow nodes when it has no nested
        // lanes. A lane without a diagram shape returns null and places nothing, so its elements
        // stay in nodeIds and are placed later as leftovers.
        allDataFlows = [];
        var node = ConvertToExportNode(lane, parentId, shapesOnDiagram);
        if (node is null)
            return null;
        
        GetParentShapeCoordinates(lane.Id, shapesOnDiagram, out var offsetX, out var offsetY);

        //рекурсивно обрабатываем lane > laneSets > lane
        if (lane.LaneSets?.FirstOrDefault() is { } firstLaneSet && firstLaneSet.Lanes.Count != 0)
        {
            foreach (var childLane in firstLaneSet.Lanes)
            {
                var childNode = ProcessLanesRecursively(childLane, lane.Id, abstractProcess, shapesOnDiagram, nodeIds, out var flows, categories, importChildMap);
                if (childNode is not null)
                    node.Children.Add(childNode);
                
                allDataFlows.AddRange(flows);
            }

            return node;
        }

        //рекурсивно обрабатываем lane.FlowNodeRef, что содержатся в lane, сюда часто входят gateway-и
        var laneArtefacts = GetArtefactsOnLane(lane, shapesOnDiagram, abstractProcess);
        lane.FlowNodeRefs ??= [];
        lane.FlowNodeRefs.AddRange(laneArtefacts);

        // The lane's refs act as the filter, and the lane's shape as the bounds for unlisted
        // elements.
        var laneNodes = CreateNodesOnLayer(
            abstractProcess,
            lane.Id,
            shapesOnDiagram,
            out var dataFlows,
            categories,
            lane.FlowNodeRefs,
            importChildMap: importChildMap
        );
        // Removes the placed ids from the shared nodeIds set, so the caller's leftover pass does
        // not place them a second time.
        laneNodes.ForEach(n =>
        {
            nodeIds.Remove(n.Id);
        });
        node.Children = laneNodes;
        allDataFlows.AddRange(dataFlows);
        return node;
    }

    /// <summary>
    /// Lazily yields ids of data stores and data objects whose top-left corner lies in the lane's
    /// bounds, edges inclusive. A lane without a shape yields nothing.
    /// </summary>
    private static IEnumerable<string> GetArtefactsOnLane(Lane childLane, IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram, AbstractProcess abstractProcess)
    {
        var artefacts = GetArtefactBpmnElements(abstractProcess);

        if (!shapesOnDiagram.TryGetValue(childLane.Id, out var laneShape))
            yield break;

        foreach (var artefact in artefacts)
        {
            if (shapesOnDiagram.TryGetValue(artefact.Id, out var artefactShape)
                && artefact.Id != laneShape.BpmnElement
                && artefactShape.Bounds.X >= laneShape.Bounds.X
                && artefactShape.Bounds.X <= laneShape.Bounds.X + laneShape.Bounds.Width
                && artefactShape.Bounds.Y >= laneShape.Bounds.Y
                && artefactShape.Bounds.Y <= laneShape.Bounds.Y + laneShape.Bounds.Height)
            {
                yield return artefact.Id;
            }
        }
    }

    private static void GetParentShapeCoordinates(string participantId, IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram, out double parentX, out double parentY)
    {
        // Returns (0,0) when the element has no shape.
        var found = shapesOnDiagram.TryGetValue(participantId,
            out var parentShape);
        parentX = found && parentShape != null ? parentShape.Bounds.X : 0;
        parentY = found && parentShape != null ? parentShape.Bounds.Y : 0;
    }

    /// <summary>
    /// Gives the label's position along the edge as a percentage of total path length, measured to
    /// the projection of the label's top-left corner. No label, or fewer than two waypoints, gives
    /// 50. Example: waypoints (0,0) to (200,0) and a label at (50,30) give t = 0.25, a projection
    /// at (50,0), 50 of 200 units, so 25.
    /// </summary>
    private static double GetRelativeLabelPosition(
        BPMNEdge edge
    )
    {
        // Преобразуем метку в объект с координатами и размерами
        if (edge.BPMNLabel?.Bounds == null || edge.Waypoints.Count < 2)
            return 50;

        // Поиск ближайшего сегмента
        var nearestSegmentIndex = 0;
        var labelBounds = edge.BPMNLabel.Bounds;
        double totalLength = 0;
        if (edge.Waypoints.Count > 2)
        {
            List<(int index, double distance)> distances = [];

            for (var i = 0; i < edge.Waypoints.Count - 1; i++)
            {
                var axPoint = edge.Waypoints[i];
                var bxPoint = edge.Waypoints[i + 1];

                // Perpendicular distance from the label corner to the infinite line through the
                // segment, so a long line can win even when its segment ends far from the label.
                var distance = Math.Abs((bxPoint.X - axPoint.X) * (axPoint.Y - labelBounds.Y) -
                                        (axPoint.X - labelBounds.X) * (bxPoint.Y - axPoint.Y)) /
                               Math.Sqrt(Math.Pow(bxPoint.X - axPoint.X, 2) + Math.Pow(bxPoint.Y - axPoint.Y, 2));

                distances.Add((i, distance));
                totalLength += Math.Sqrt(Math.Pow(bxPoint.X - axPoint.X, 2) + Math.Pow(bxPoint.Y - axPoint.Y, 2));
            }

            // MinBy keeps the first segment when two distances tie.
            nearestSegmentIndex = distances.MinBy(x => x.distance).index;
        }
        else
        {
            var axPoint = edge.Waypoints[0];
            var bxPoint = edge.Waypoints[1];
            totalLength = Math.Sqrt(Math.Pow(bxPoint.X - axPoint.X, 2) + Math.Pow(bxPoint.Y - axPoint.Y, 2));
        }

        var nearestSegment = (edge.Waypoints[nearestSegmentIndex], edge.Waypoints[nearestSegmentIndex + 1]);

        // Проекция метки на ближайший сегмент
        var (a, b) = nearestSegment;
      
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;

        // Вычисление доли перпендикуляра
        var t = ((labelBounds.X - a.X) * dx + (labelBounds.Y - a.Y) * dy) / (dx * dx + dy * dy);

        var projectionX = a.X + dx * t;
        var projectionY = a.Y + dy * t;
        double lengthToLabel = 0;
        if (edge.Waypoints.Count > 2)
        {
            // Adds the full length of every segment before the nearest one, then the partial
            // length up to the projection on the nearest one.
            for (var i = 0; i <= nearestSegmentIndex; i++)
            {
                var axPoint = edge.Waypoints[i];
                var bxPoint = edge.Waypoints[i + 1];
                if (i == nearestSegmentIndex)
                {
                    lengthToLabel += Math.Sqrt(Math.Pow(projectionX - axPoint.X, 2) + Math.Pow(projectionY - axPoint.Y, 2));
                }
                else
                {
                    lengthToLabel += Math.Sqrt(Math.Pow(bxPoint.X - axPoint.X, 2) + Math.Pow(bxPoint.Y - axPoint.Y, 2));
                }
            }
        } 
        else
        {
            var axPoint = edge.Waypoints[0];
            lengthToLabel = Math.Sqrt(Math.Pow(projectionX - axPoint.X,2) + Math.Pow(projectionY - axPoint.Y,2));
        }

        return 100 * lengthToLabel / totalLength;
    }

    /// <summary>
    /// Карта индексов и ноды, к которым привязаны связи - flows
    /// ключ - id карты, значения - карта со значением (id ноды, сама нода)
    /// </summary>
    private Dictionary<string, Dictionary<string, ExportNode>> GetAllNodesOnMaps(Dictionary<string, ExportMap> maps)
    {
        // Builds each map's flattened index keyed by node id. If a map holds two nodes with the
        // same id, the first one found is kept.
        var allNodesOnMap = new Dictionary<string, Dictionary<string, ExportNode>>();
        foreach (var map in maps)
        {
            allNodesOnMap[map.Key] = GetAllExportNodes(map.Value)
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, v => v.First());
        }

        return allNodesOnMap;
    }
    
    /// <summary>
    /// Создает все возможные подкарты и раскладывает связи между ними, для того, чтоб в импортированном файле внутренние карты были видны и родительским, и дочерним процессам
    /// Проблема решена с наложением области видимости и поддержка конкурирующих процессов на одной и той же карте
    /// </summary>
    /// <param name="processList"></param>
    private static InnerMapsDiscovery GetInnerMaps(List<Process> processList)
    {
        // groupedProcesses maps each nested non-event subprocess id to its process;
        // immediateParentBySubProcess maps it to the id of the process or subprocess that directly
        // contains it.
        var groupedProcesses = new Dictionary<string, AbstractProcess>();
        var immediateParentBySubProcess = new Dictionary<string, string>();
        FillInnerMaps(processList, null, groupedProcesses, immediateParentBySubProcess);

        // Карта immediate parent уходит наружу отдельным полем, чтобы downstream матчил хендл отданной карты
        // с owner sub_process'ом через direct lookup в `allNodesOnMap` вместо фоллбэка на корневую карту.
        return new InnerMapsDiscovery(groupedProcesses, immediateParentBySubProcess);
    }

    /// <summary>
    /// Рекурсивно собирает вложенные подпроцессы (кроме событийных) и их непосредственных родителей
    /// </summary>
    private static void FillInnerMaps(
        IEnumerable<AbstractProcess>? processList,
        string? parentId,
        Dictionary<string, AbstractProcess> groupedProcesses,
        Dictionary<string, string> immediateParentBySubProcess)
    {
        // Top-level processes, which have no parentId, are never grouped. Recursion goes through
        // every child, event subprocesses included, so a subprocess nested inside an event
        // subprocess is grouped with that event subprocess as its parent. Example: process P with
        // S1 containing S2 gives S1→P and S2→S1.
        if (processList is null)
            return;

        foreach (var process in processList)
        {
            if (!string.IsNullOrWhiteSpace(parentId) && process is SubProcess && !process.TriggeredByEvent)
            {
                groupedProcesses[process.Id] = process;
                immediateParentBySubProcess[process.Id] = parentId;
            }

            FillInnerMaps(process.Processes, process.Id, groupedProcesses, immediateParentBySubProcess);
        }
    }

    /// <summary>
    /// Uses reflection to yield the ids of items in every List&lt;&gt; property declared on
    /// AbstractProcess. Nested processes contribute their own ids but not the elements inside them.
    /// </summary>
    private IEnumerable<string> GetNodeIds(AbstractProcess? abstractProcess)
    {
        if (abstractProcess is null)
            yield break;
        
        foreach (var item in typeof(AbstractProcess).GetProperties())
        {
            if (item.PropertyType.IsGenericType 
                && item.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
                && item.GetValue(abstractProcess) is IEnumerable<object> items)
            {
                foreach (var innerItem in items)
                {
                    if (innerItem is not IBpmnElement bpmnElement)
                        continue;

                    yield return bpmnElement.Id;
                }
            }
        }
    }

    /// <summary>
    /// Converts a BPMN element into an ExportNode using its diagram shape, or returns null when no
    /// shape exists. When a filter is given and the element is not in it, the element must also lie
    /// within the parent's shape. Coordinates are the raw diagram bounds, and ParentId is the
    /// original parent id.
    /// </summary>
    private static ExportNode? ConvertToExportNode(IBpmnElement bpmnElement, string? parentId, IReadOnlyDictionary<string, BPMNShape> shapesOnDiagram, IEnumerable<string>? filterData = null)
    {
        var elementShape = shapesOnDiagram.GetValueOrDefault(bpmnElement.Id);
        var parentShape = shapesOnDiagram.GetValueOrDefault(parentId ?? string.Empty);
        if (filterData is not null && !filterData.Contains(bpmnElement.Id))
        {
            if (elementShape is null || elementShape.Bounds.Within(parentShape?.Bounds) == false)
            {
                return null;
            }
        }

        var bpmnShape = shapesOnDiagram.GetValueOrDefault(bpmnElement.Id);
        if (bpmnShape is null)
        {
            return null;
        }

        var style = new Style()
        {
            BorderDashed = bpmnElement is Group
        };

        // Colors from the shape are used first, and Bizagi extension colors override them when
        // present. Any color left null keeps the Style default.
        style.FillColor = bpmnShape.Fill ?? style.FillColor;
        style.BorderColor = bpmnShape.BorderColor ?? style.BorderColor;

        if (bpmnElement is IBpmnElementWithExtensions
            {
                Extensions.Bizagi: { Properties: not null } bizagi
            })
        {
            style.FillColor = bizagi.FillColor ?? style.FillColor;
            style.BorderColor = bizagi.BorderColor ?? style.BorderColor;
        }
        
        // A negative height is also turned into 1, not only zero.
        double height = bpmnShape.Bounds.Height > 0 ? bpmnShape.Bounds.Height : 1; // 0 height is not allowed by WelveLia
        var shapeSize = new Size(bpmnShape.Bounds.Width, height);

        ExportNode exportNode = new()
        {
            Type = bpmnElement.Type,
            Id = bpmnElement.Id,
            ParentId = parentId,
            Children = [],
            Properties = [],
            Text = bpmnElement.Name ?? string.Empty,
            TextPlacement = LabelPositionHelper.GetTextPlacement(bpmnShape.Bounds, bpmnShape.BPMNLabel?.Bounds),
            Markers = bpmnElement is IMarkable { Markers: var markers }
                ? markers
                : [],
            Time = 0,
            X = bpmnShape.Bounds.X,
            Y = bpmnShape.Bounds.Y,
            Width = shapeSize.W,
            Height = shapeSize.H,
            Style = style,
            IsDefaultStartSequence = bpmnElement is INode { Default: not null }
        };

        return exportNode;
    }

    /// <summary>
    /// Относительная позиция text от Study из ExportNode text
    /// </summary>
    /// <param name="shape"></param>
    /// <returns></returns>
    private static LabelPlacementType GetTextPlacement(BPMNShape? shape)
    {
        // Compares the label's center with the shape's center, splitting the plane along the two
        // diagonals. Example: shape center (100,100) and label center (100,160) give dx 0 and dy
        // 60, so Center; label center (40,100) gives dx -60 and dy 0, so Left. Points exactly on a
        // diagonal fall through to Center.
        if (shape?.BPMNLabel?.Bounds == null)
        {
            return LabelPlacementType.Center;
        }

        var shapeCenterX = shape.Bounds.X + shape.Bounds.Width / 2;
        var shapeCenterY = shape.Bounds.Y + shape.Bounds.Height / 2;
        var labelCenterX = shape.BPMNLabel.Bounds.X + shape.BPMNLabel.Bounds.Width / 2;
        var labelCenterY = shape.BPMNLabel.Bounds.Y + shape.BPMNLabel.Bounds.Height / 2;

        var dx = labelCenterX - shapeCenterX;
        var dy = labelCenterY - shapeCenterY;

        if (dy > dx && dy > -dx)
        {
            return LabelPlacementType.Center;
        }

        if (dy > dx && dy < -dx)
        {
            return LabelPlacementType.Left;
        }

        if (dy < dx && dy < -dx)
        {
            return LabelPlacementType.Bottom;
        }

        if (dy < dx && dy > -dx)
        {
            return LabelPlacementType.Right;
        }

        return LabelPlacementType.Center;
    }

    /// <summary>
    /// Walks the tree breadth-first from one top-level node, setting each node's ParentId to the Id
    /// of the node whose Children list holds it. The starting node gets null.
    /// </summary>
    private static void SetParentIds(ExportNode rootNode)
    {
        if (rootNode == null)
            throw new ArgumentNullException(nameof(rootNode));

        // Очередь для обхода в ширину (BFS). Для каждого узла сохраняем пару (Узел, Id его родителя).
        var queue = new Queue<(ExportNode Node, string? ParentId)>();
    
        // Начинаем с корневого узла. У него родителя нет, поэтому передаем null.
        queue.Enqueue((rootNode, null));

        while (queue.Count > 0)
        {
            var (currentNode, parentId) = queue.Dequeue();

            // Устанавливаем ID родителя для текущего узла
            currentNode.ParentId = parentId;

            // Если у текущего узла есть дети, добавляем их в очередь
            // к текущему узлу в качестве ID родителя.
            if (currentNode.Children != null && currentNode.Children.Any())
            {
                foreach (var child in currentNode.Children)
                {
                    queue.Enqueue((child, currentNode.Id));
                }
            }
        }
    }

    /// <summary>
    /// Собирает участников без процессов (пустые пулы), сгруппированных по диаграммам, на которых они отображены.
    /// </summary>
    private static Dictionary<string, List<Participant>> GetEmptyPoolParticipantsByDiagram(Definitions definitions)
    {
        // Groups participants whose ProcessRef matches no process by the plane element of each
        // diagram that draws them. A participant drawn on two diagrams is listed under both.
        // ToDictionary throws if two such participants share an id.
        var participantsByDiagram = new Dictionary<string, List<Participant>>();
        if (definitions.Collaboration is null)
        {
            return participantsByDiagram;
        }

        var emptyPoolParticipants = definitions
            .Collaboration
            .Participants
            .Where(participant => definitions.Processes.All(process => process.Id != participant.ProcessRef))
            .ToDictionary(participant => participant.Id, participant => participant);

        if (emptyPoolParticipants.Count == 0)
        {
            return participantsByDiagram;
        }

        foreach (var diagram in definitions.BPMNDiagrams)
        {
            foreach (var shape in diagram.Plane.BPMNShapes)
            {
                if (!emptyPoolParticipants.TryGetValue(shape.BpmnElement, out var participant))
                {
                    continue;
                }

                if (!participantsByDiagram.TryGetValue(diagram.Plane.BpmnElement, out var participants))
                {
                    participants = [];
                    participantsByDiagram[diagram.Plane.BpmnElement] = participants;
                }

                participants.Add(participant);
            }
        }

        return participantsByDiagram;
    }

    /// <summary>
    /// Maps holds each nested non-event subprocess keyed by its id.
    /// ImmediateParentElementIdBySubProcessId links each one to its direct container and is used
    /// for the BusinessStudio host search.
    /// </summary>
    private sealed record InnerMapsDiscovery(
        Dictionary<string, AbstractProcess> Maps,
        Dictionary<string, string> ImmediateParentElementIdBySubProcessId
    );
}
