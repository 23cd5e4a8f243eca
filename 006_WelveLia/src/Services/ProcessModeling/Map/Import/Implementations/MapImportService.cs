/*
 * Imports a parsed map file into an existing draft branch of a map. Import first checks the
 * caller's rights and parses the upload with DataImporter, then loads the target map's context,
 * validates the model, and rewrites every node and connector id in PrepareModel. Inside one
 * ExecuteTransactionAsync call it imports each map: a root map's commands go to the target branch,
 * and each child map gets a new map of its own. It then links parent nodes to the child maps that
 * were created and writes an audit record. Validation errors return early, before anything is
 * written.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.Commands.Map.NestedMap;
using WelveLia.Application.Commands.Map.ReferencedMap;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.ValueObjects;
using WelveLia.Import;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Localization;
using WelveLia.Models.Audit;
using WelveLia.PmmCore;
using WelveLia.PmmCore.Schema;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Map.Import;
using System.Xml.Schema;
using Domain = WelveLia.Domain.Core;

namespace WelveLia.Services.ProcessModeling.Map.Import.Implementations;

/// <summary>
/// Scoped service that does no parsing or command building itself; it passes the model between the
/// injected validator, commands factory, property actualizer, comments importer and map service.
/// </summary>
internal sealed class MapImportService : IMapImportService, IScopedService
{
    private readonly ISecurityAuditService securityService;
    /// <summary>
    /// Used for the read-only lookups of projections, notation variants and referenced titles, and
    /// for the transaction that wraps all writes.
    /// </summary>
    private readonly PSDatabaseContext dbContext;
    private readonly ILogger<MapImportService> logger;
    private readonly IMapApplicationService mapService;
    private readonly IMapImportValidator mapValidator;
    private readonly IMapCommentsImporter commentsImporter;
    private readonly IMapImportCommandsFactory commandsFactory;
    private readonly IMapPermissionsService permissionsService;
    private readonly IStringLocalizer<SharedResource> localizer;
    private readonly IMapImportPropertiesActualizer propsActualizer;

    public MapImportService(
        ISecurityAuditService securityAuditService,
        PSDatabaseContext dataContext,
        ILogger<MapImportService> logger,
        IMapApplicationService mapService,
        IMapImportValidator importValidator,
        IMapCommentsImporter commentsImporter,
        IMapImportCommandsFactory commandsFactory,
        IMapPermissionsService permissionsService,
        IStringLocalizer<SharedResource> localizer,
        IMapImportPropertiesActualizer propsActualizer)
    {
        this.securityService = securityAuditService;
        this.dbContext = dataContext;
        this.logger = logger;
        this.mapService = mapService;
        this.mapValidator = importValidator;
        this.commentsImporter = commentsImporter;
        this.commandsFactory = commandsFactory;
        this.permissionsService = permissionsService;
        this.localizer = localizer;
        this.propsActualizer = propsActualizer;
    }

    public async Task<MapImportResult> Import(
        UserDto user,
        MapImportCommand command,
        MapImportOptions options,
        CancellationToken cancelToken)
    {
        // The returned context carries the branch flags, the caller's role and the approval state
        // used by the check below.
        var mapContext = await permissionsService.GetContextAsync(command.MapId, command.BranchId, user, cancelToken);

        // Import is allowed only into the latest draft branch, by a user with Edit rights. When
        // approval is enabled, the map must also be in the Editing state.
        if (!mapContext.IsDraftBranch || !mapContext.IsLatestDraftBranch || !(mapContext.UserRole?.HasFlag(AccessRole.Editor) ?? false) || (mapContext is { IsApprovalEnabled: true, ApprovalState: not ApprovalState.InEditing }))
        {
            throw new InvalidOperationException(localizer["MapImportForbidden"]);
        }

        // The importer is built for each call from this command's format and notation and the
        // option's Visio comparison setting.
        var dataImporter = new DataImporter(new()
        {
            Format = command.Format,
            Notation = command.Notation,
            VisioComparisons = options.VisioComparison,
        }, localizer);

        PSImportModel importModel;
        try
        {
            // Any exception from parsing becomes a BusinessValidationException with a localized
            // message, and the cause is only logged.
            importModel = dataImporter.GetImportModel(command.ImportData, options.ImportChildMap);
        }
        catch (Exception ex) when (command.Format == Domain.ProcessModeling.Enums.PsFileFormat.BPMN && ex.InnerException is XmlSchemaValidationException)
        {
            // This message is used only for BPMN imports whose inner exception is a schema
            // validation error; every other parse failure falls through to the generic message
            // below.
            logger.LogError(ex, "Map import failed due to a BPMN schema validation failure.");
            throw new BusinessValidationException(localizer["MapImportNotValidBpmn"]);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Map import failed due to a file parsing failure.");
            throw new BusinessValidationException(localizer["MapImportFileProcessingFailed"]);
        }

        var context = await GetImportContext(command, cancelToken);
        // The record copy carries the configuration parsed from the file, which is later used for
        // property actualization.
        context = context with { Config = importModel.Configuration };
        // A null map list becomes empty, and maps flagged IsEmpty are dropped before validation
        // sees them.
        importModel.Maps = importModel.Maps == null
            ? new List<ExportMap>()
            : importModel.Maps.Where(map => !map.IsEmpty).ToList();

        var validationResult = await mapValidator.Validate(context, importModel, cancelToken);
        if (!validationResult.IsValid)
        {
            // On failure only the critical errors are returned and nothing is written; on success
            // all errors are returned, including non-critical ones.
            return new MapImportResult(context.ActionId, false, validationResult.Errors.Where(error => error.IsCritical));
        }
        
        // Must run before links and levels are computed, because it replaces node ids and
        // ParentNodeId values with new GUID strings, and later matching relies on both sides being
        // rewritten.
        PrepareModel(importModel);
        
        // Without ImportChildMap only root maps (null ParentNodeId) are kept, so no links are
        // produced.
        var importedMaps = options.ImportChildMap
            ? importModel.Maps
            : importModel.Maps.Where(m => m.ParentNodeId == null).ToList();
        
        // GetMapLinks is an iterator, so it runs lazily at the foreach below, after every map has
        // been imported and added to mapLookup.
        var mapLinks = GetMapLinks(importedMaps);
        
        var mapLookup = new Dictionary<ExportMap, MapDescriptor>();
        // Root maps get the target map's level, and each nesting step adds one. For example, a
        // target at level 2 gives its child maps 3 and their children 4.
        var mapLevels = GetMapLevels(importedMaps, context.Level);
        await dbContext.ExecuteTransactionAsync(async (_, token) =>
        {
            foreach (var importedMap in importedMaps)
            {
                // Each map is imported with its own level; child maps create new maps, and the
                // resulting ids are kept for linking.
                var mapDescriptor = await ImportMap(user, importedMap, options, context with { Level = mapLevels[importedMap] }, token);
                mapLookup.Add(importedMap, mapDescriptor);
            }

            foreach (var links in mapLinks)
            {
                // Every map that appears in mapLinks comes from importedMaps, so both lookups find
                // the descriptors added above.
                var mapDescriptor = mapLookup[links.Map];
                var commands = links.Links.Select<Link, BaseMapCommand>(link =>
                {
                    var mapId = mapLookup[link.Map].MapId;
                    // Node types that can carry a reference but cannot hold child processes get a
                    // ReferencedMapCommand. All other parent nodes get a LinkNestedMapCommand.
                    if (NotationsElements.CanAttachReference.Contains(link.ParentNodeType) &&
                        !NotationsElements.CanHaveChildProcesses.Contains(link.ParentNodeType))
                    {
                        return new ReferencedMapCommand(link.NodeId, mapId, link.Map.Name)
                        {
                            ActionId = context.ActionId,
                            TimeStampCommand = context.TimeStamp,
                            ServerTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        };
                    }
                    
                    return new LinkNestedMapCommand(link.NodeId, mapId, link.Map.Name)
                    {
                        ActionId = context.ActionId,
                        TimeStampCommand = context.TimeStamp,
                        ServerTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                    };
                });

                // The link commands are applied to the parent map's draft, not to the child map's.
                await mapService.ApplyBatchChangesToDraftAsync(user, mapDescriptor.MapId, mapDescriptor.BranchId, commands, ct: token);
            }

            // A single audit entry is written per import, keyed by the target map id, after all
            // maps and links have been applied.
            await securityService.LogInfo(new SecurityLogArguments<Domain.Core.Audit.Enums.LoggableAction>
            {
                Action = Domain.Core.Audit.Enums.LoggableAction.Create,
                ActionResult = Domain.Core.Audit.Enums.AuditOperationResult.Success,
                Resource = "MapProjection",
                ResourceId = command.MapId.ToString(),
                Message = $"Format: {command.Format}"
            }, token);
        }, cancellationToken: cancelToken);
        
        
        return new MapImportResult(context.ActionId, true, validationResult.Errors);
    }

    private async Task<MapImportContext> GetImportContext(MapImportCommand command, CancellationToken cancelToken)
    {
        // Throws NotFound when the map has no projection for the requested branch. The projection
        // supplies the base level and the fallback notation.
        var map = await dbContext.MapProjections
                        .AsNoTracking()
                        .Where(map => map.MapId == command.MapId && map.BranchId == command.BranchId)
                        .SingleOrDefaultAsync(cancelToken)
                    ?? throw new NotFoundException(localizer["ImportedMapNotFound"]);
        
        // The variant is read from the Maps table; FirstOrDefaultAsync gives the default value
        // when no row matches.
        var notationVariant =  await dbContext.Maps
                            .AsNoTracking()
                            .Where(m => m.Id == command.MapId)
                            .Select(m => m.NotationVariant)
                            .FirstOrDefaultAsync(cancelToken);
        var context = new MapImportContext
        {
            MapId = command.MapId,
            Level = map.Level,
            BranchId = command.BranchId,
            ActionId = command.ActionId,
            TimeStamp = command.TimeStamp,
            Importer = command.Importer,
            Notation = command.Notation ?? map.Notation,
            NotationVariant = notationVariant
        };
        
        return context;
    }

    /// <summary>
    /// For each map, flattens its node tree and pairs it with every child map whose ParentNodeId
    /// matches one of those nodes. Example: root R has node N1, and child C has ParentNodeId N1,
    /// which yields MapLinks(R, [Link(C, N1, N1.Type)]). Maps with no matching children yield
    /// nothing.
    /// </summary>
    private IEnumerable<MapLinks> GetMapLinks(IReadOnlyCollection<ExportMap> maps)
    {
        foreach (var map in maps) 
        {
            var nodes = map.Nodes.Flatten(node => node.Children ?? []);
            var links = maps.Where(child => child.ParentNodeId != null)
                .Select(child => (Map: child, ParentNode: nodes.FirstOrDefault(node => node.Id == child.ParentNodeId)))
                .Where(pair => pair.ParentNode != null)
                .Select(pair => new Link(pair.Map, new Guid(pair.Map.ParentNodeId!), pair.ParentNode!.Type))
                .ToArray();
            if (links.Length > 0)
            {
                yield return new MapLinks(map, links);
            }
        }
    }

    /// <summary>
    /// Depth-first walk from the root maps. Each popped map records its level, and every map whose
    /// ParentNodeId matches one of its nodes is pushed with level + 1. The reference-equality
    /// dictionary keys on instances, so two equal-looking maps stay distinct.
    /// </summary>
    private Dictionary<ExportMap, int> GetMapLevels(List<ExportMap> maps, int rootLevel)
    {
        var stack = new Stack<(ExportMap map, int rootLevel)>(maps.Where(map => map.ParentNodeId == null).Select(map => (map, rootLevel)));
        var result = new Dictionary<ExportMap, int>(ReferenceEqualityComparer.Instance);
        while (stack.Count > 0)
        {
            var (map, level) = stack.Pop();
            var nodes = map.Nodes.Flatten(node => node.Children ?? []);
            result[map] = level;
            var childrenMap = maps.Where(map => nodes.Any(node => node.Id == map.ParentNodeId));
            foreach (var childMap in childrenMap)
            {
                stack.Push((childMap, level + 1));
            }
        }

        return result;
    }
    
    private async Task<MapDescriptor> ImportMap(UserDto user, ExportMap importedMap, MapImportOptions options, MapImportContext context, CancellationToken cancelToken)
    {
        // Order matters: layout is recalculated, properties are actualized against the file's
        // configuration, and org-structure values are stripped, all on the ExportMap before it is
        // turned into commands.
        RoadPlacementRecalculator.Recalculate(importedMap);

        await propsActualizer.Actualize(importedMap, context.Config, cancelToken);

        if (!options.ImportOssProps)
        {
            StripOrgStructValues(importedMap);
        }

        // A null ParentNodeId marks the map that is merged into the target branch; any other map
        // becomes a new map.
        return importedMap.ParentNodeId == null
            ? await ImportRootMap(user, options, context, importedMap, cancelToken)
            : await ImportChildMap(user, options, context, importedMap, cancelToken);
    }

    /// <summary>
    /// Empties the OrgStructValues of every property on every node at any depth. Null or empty
    /// lists are left as they are.
    /// </summary>
    private static void StripOrgStructValues(ExportMap importedMap)
    {
        var allNodes = importedMap.Nodes.Flatten(node => node.Children ?? []);
        var properties = allNodes.SelectMany(node => node.Properties ?? []);

        foreach (var property in properties)
        {
            if (property.OrgStructValues is { Count: > 0 })
            {
                property.OrgStructValues = [];
            }
        }
    }

    private async Task<MapDescriptor> ImportRootMap(UserDto user, MapImportOptions options, MapImportContext context, ExportMap importedMap, CancellationToken cancelToken)
    {
        // Commands are built against the target map and branch from the context, then given titles
        // for any maps they reference.
        var commands = await FillReferencedMapTitles(commandsFactory.Create(context, importedMap), cancelToken);

        await mapService.ApplyBatchChangesToDraftAsync(user, context.MapId, context.BranchId, commands,
            ct: cancelToken);
        
        if (options.ImportComments)
        {
            await commentsImporter.Import(context, importedMap.Comments, cancelToken);
        }
        
        // The third descriptor value is left null for both root and child imports.
        return new(context.MapId, context.BranchId, null);
    }
    
    private async Task<MapDescriptor> ImportChildMap(UserDto user, MapImportOptions options, MapImportContext context, ExportMap importedMap, CancellationToken cancelToken)
    {
        // Node types are collected case-insensitively from the whole tree, so the notation variant
        // can be inferred from what the child map actually contains.
        var nodeTypes = importedMap.Nodes
            .Flatten(node => node.Children ?? [])
            .Select(node => node.Type)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var notation = importedMap.Notation.ToLower();
        var notationVariant = LegacyNotationVariantResolver.InferVariant(notation, nodeTypes);

        // The new map's level comes from GetMapLevels, and the importer's id is passed as a GUID.
        var (newMapId, newBranchId) = await mapService.CreateNewMapAsync(
            importedMap.Name, notation, (byte)context.Level,
            new Guid(context.Importer.Id), context.Importer, cancelToken, notationVariant);

        // Commands and comments must target the new map, so the context is copied with the new
        // ids.
        var childContext = context with {MapId = newMapId, BranchId = newBranchId};
        var childCommands = await FillReferencedMapTitles(commandsFactory.Create(childContext, importedMap), cancelToken);
        await mapService.ApplyBatchChangesToDraftAsync(user, newMapId, newBranchId, childCommands, ct: cancelToken);
        
        if (options.ImportComments)
        {
            await commentsImporter.Import(childContext, importedMap.Comments, cancelToken);
        }

        return new MapDescriptor(newMapId, newBranchId, null);
    }

    /// <summary>
    /// Collects the distinct referenced map ids from AddNodeMapCommand instances and loads their
    /// titles in one query; a null title becomes an empty string. Commands with no reference, or
    /// whose map isn't found, pass through unchanged. Matched commands are replaced by record
    /// copies carrying the title.
    /// </summary>
    private async Task<BaseMapCommand[]> FillReferencedMapTitles(BaseMapCommand[] commands, CancellationToken cancelToken)
    {
        var referencedMapIds = commands
            .OfType<AddNodeMapCommand>()
            .Where(command => command.ReferencedMapId.HasValue)
            .Select(command => command.ReferencedMapId!.Value)
            .Distinct()
            .ToArray();

        var titles = await dbContext.Maps
            .AsNoTracking()
            .Where(map => referencedMapIds.Contains(map.Id))
            .ToDictionaryAsync(map => map.Id, map => map.Title ?? string.Empty, cancelToken);

        return commands
            .Select(command =>
                command is AddNodeMapCommand { ReferencedMapId: { } referencedMapId } addNodeCommand &&
                titles.TryGetValue(referencedMapId, out var title)
                    ? addNodeCommand with { ReferencedMapTitle = title }
                    : command)
            .ToArray();
    }

    /// <summary>
    /// Walks depth-first from the root maps and yields a map only if it is a root or its parent
    /// node id is among the imported nodes. A map is therefore kept only if it is reachable from a
    /// root through parent nodes, and each map is yielded before its children. The visited set
    /// stops a map reachable by several paths from being yielded twice.
    /// </summary>
    private IEnumerable<ExportMap> FilterOrphanMaps(List<ExportMap> maps, HashSet<string> importedNodeIds)
    {
        var stack = new Stack<ExportMap>(maps.Where(map => map.ParentNodeId == null));
        var visited = new HashSet<ExportMap>(ReferenceEqualityComparer.Instance);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (!visited.Add(current))
            {
                continue;
            }

            if (current.ParentNodeId == null || importedNodeIds.Contains(current.ParentNodeId))
            {
                yield return current;

                var nodes = current.Nodes.Flatten(node => node.Children ?? []).ToList();
                var childrenMap = maps.Where(map => nodes.Any(node => node.Id == map.ParentNodeId));
                foreach (var childMap in childrenMap)
                {
                    stack.Push(childMap);
                }
            }
        }
    }

    private void PrepareModel(PSImportModel model)
    {
        // Nodes are flattened across all maps before orphan filtering, so nodes of dropped maps
        // still count in importedNodeIds and in the id remapping below.
        var importedNodes = model.Maps.SelectMany(map => map.Nodes)
            .Flatten(node => node.Children ?? [])
            .ToArray();
        var importedNodeIds = importedNodes.Select(node => node.Id).ToHashSet();

        model.Maps = FilterOrphanMaps(model.Maps, importedNodeIds).ToList();

        foreach (var importedMap in model.Maps)
        {
            // A child map takes the comments whose ProcessId equals its (still original) parent
            // node id. Every root map takes the comments whose ProcessId is not the id of any
            // imported node.
            importedMap.Comments = model.Configuration?.Comments?
                .Where(c => importedMap.ParentNodeId != null
                    ? c.ProcessId == new Guid(importedMap.ParentNodeId)
                    : !importedNodeIds.Contains(c.ProcessId.ToString()))
                .ToArray()
                ?? [];
            // Only connectors whose source and target are both imported nodes are kept; this
            // compares original ids, before remapping.
            importedMap.Connectors = importedMap.Connectors?
                .Where(connector => importedNodeIds.Contains(connector.SourceNodeId) &&
                    importedNodeIds.Contains(connector.TargetNodeId))
                .ToList();
        }

        // The first node seen with each id is kept in nodesMap, and that id gets one new GUID.
        // Later nodes that share the id are not added, so references to that id resolve to the
        // first node's new id.
        var nodesMap = new Dictionary<string, ExportNode>();
        var redefinedIds = new Dictionary<string, string>();
        foreach (var node in importedNodes)
        {
            if (nodesMap.TryAdd(node.Id, node))
            {
                redefinedIds.Add(node.Id, Guid.NewGuid().ToString());
            }
        }

        foreach (var node in importedNodes)
        {
            // A SourceId that isn't an imported node id keeps its value.
            if (TryGetRedefinedId(redefinedIds, node.SourceId, out var redefinedId))
            {
                node.SourceId = redefinedId;
            }
        }

        foreach (var map in model.Maps)
        {
            if (TryGetRedefinedId(redefinedIds, map.ParentNodeId, out var redefinedId))
            {
                // The parent node is looked up by its old id, so this has to happen before
                // ParentNodeId is overwritten.
                var node = nodesMap[map.ParentNodeId!];
                map.ParentNodeId = redefinedId;

                // An unnamed child map takes its parent node's text, or else the localized
                // collapsed sub-process name.
                if (string.IsNullOrWhiteSpace(map.Name))
                {
                    map.Name = node.Text;
                }

                if (string.IsNullOrWhiteSpace(map.Name))
                {
                    map.Name = localizer["sub_process_collapsed"];
                }
            }
        }

        var importedConnectors = model.Maps
            .SelectMany(map => map.Connectors ?? [])
            .ToArray();

        foreach (var connector in importedConnectors)
        {
            if (TryGetRedefinedId(redefinedIds, connector.SourceNodeId, out var redefinedId))
            {
                connector.SourceNodeId = redefinedId;
            }

            if (TryGetRedefinedId(redefinedIds, connector.TargetNodeId, out redefinedId))
            {
                connector.TargetNodeId = redefinedId;
            }
        }

        // Runs after all references have been remapped, because those lookups use the old node
        // ids. A node that is the first stored under its id gets the shared new id; a duplicate
        // gets a fresh GUID, and its callouts' GroupId follows whichever id the node ends up with.
        foreach (var node in importedNodes)
        {
            var isOriginalNode = nodesMap.GetValueOrDefault(node.Id) == node;
            var newNodeId = isOriginalNode ? redefinedIds[node.Id] : Guid.NewGuid().ToString();

            foreach (var callout in node.Callouts ?? [])
            {
                callout.GroupId = newNodeId;
            }

            node.Id = newNodeId;
        }

        var redefinedConnectorsIds = new Dictionary<string, string>();
        // Every connector gets a fresh GUID. When connector ids repeat, only the first mapping is
        // kept for rewriting comment references.
        foreach (var connector in importedConnectors)
        {
            var id = Guid.NewGuid();
            redefinedConnectorsIds.TryAdd(connector.Id.ToString(), id.ToString());
            connector.Id = id;
        }

        var comments = model.Configuration?.Comments ?? [];
        // Comments still point at old node and connector ids, so both lists are rewritten in
        // place.
        foreach (var comment in comments)
        {
            RedefineIds(comment.ToNodeIds, redefinedIds);
            RedefineIds(comment.ToConnectorsIds, redefinedConnectorsIds);
        }
    }

    /// <summary>
    /// Returns false for a null id or an id with no mapping, leaving redefinedId null.
    /// </summary>
    private static bool TryGetRedefinedId(Dictionary<string, string> redefinedIds, [NotNullWhen(true)] string? sourceId, [NotNullWhen(true)] out string? redefinedId)
    {
        redefinedId = null;
        return sourceId != null && redefinedIds.TryGetValue(sourceId, out redefinedId);
    }

    /// <summary>
    /// Rewrites mapped ids in place. Unmapped ids stay as they are, and a null list is ignored.
    /// </summary>
    private static void RedefineIds(List<string>? ids, Dictionary<string, string> redefinedIds)
    {
        if (ids == null)
        {
            return;
        }

        for (var i = 0; i < ids.Count; i++)
        {
            if (TryGetRedefinedId(redefinedIds, ids[i], out var redefinedId))
            {
                ids[i] = redefinedId;
            }
        }
    }

    /// <summary>
    /// One child map, the GUID of the node in the parent map it hangs under, and that node's type,
    /// which decides the link command.
    /// </summary>
    private record struct Link(ExportMap Map, Guid NodeId, string ParentNodeType);

    /// <summary>
    /// A parent map together with all child maps attached to its nodes.
    /// </summary>
    private record struct MapLinks(ExportMap Map, Link[] Links);
}
