/*
 * Builds the business process registry grid for one space. GetRegistryAsync loads the space
 * subtree, keeps nodes within the requested depth that have a process number or are spaces, and
 * works out read access for each kept node. It then loads property templates and values, overlays
 * inherited values (a failure there only logs a warning), builds the column list, process links
 * and rows, and passes the result through RegistryViewBuilder. Rows are process nodes plus, on
 * request, the task elements of readable BPMN maps; each cell is checked against the templates
 * that apply to its element, and rows come back in tree pre-order. GetAvailableColumnsAsync reuses
 * the column-building path without reading any tree.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Infrastructure.Telemetry;
using WelveLia.Services.BusinessProcessRegistry.Loading;
using WelveLia.Services.BusinessProcessRegistry.Models;
using WelveLia.Services.BusinessProcessRegistry.Queries;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.ProcessModeling.Map.Cascade;
using WelveLia.Services.ProcessModeling.Map.Inheritance;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.BusinessProcessRegistry;

// Assembles the registry read model: drives tree traversal, access checks, property
// loading/inheritance and projection into the grid view-model.
public class BusinessProcessRegistryService : IBusinessProcessRegistryService
{
    /// <summary>
    /// Every field is assigned once in the constructor and never reassigned, so one instance holds
    /// no per-request state; all per-call data moves through locals and method parameters.
    /// </summary>
    private readonly TreeQueryService treeQueryService;
    private readonly IPropertyTypeService propertyTypeService;
    private readonly IAccessEvaluationService accessEvaluationService;
    private readonly IPropertyInheritanceResolver inheritanceResolver;
    private readonly ISettingsService settingsService;
    private readonly IRegistryQueries registryQueries;
    private readonly IRegistryPropertyLoader registryPropertyLoader;
    private readonly ILogger<BusinessProcessRegistryService> logger;

    /// <summary>
    /// Only the listed collaborators are kept in fields; the cascade resolver and static rules
    /// arguments are accepted but not stored.
    /// </summary>
    public BusinessProcessRegistryService(
        TreeQueryService treeQueryService,
        IPropertyTypeService propertyTypeService,
        IAccessEvaluationService accessEvaluationService,
        IPropertyInheritanceResolver inheritanceResolver,
        ICascadePropertyResolver cascadePropertyResolver,
        ISettingsService settingsService,
        IRegistryQueries registryQueries,
        IRegistryPropertyLoader registryPropertyLoader,
        ISystemStaticRulesService staticRulesService,
        ILogger<BusinessProcessRegistryService> logger)
    {
        this.treeQueryService = treeQueryService;
        this.propertyTypeService = propertyTypeService;
        this.accessEvaluationService = accessEvaluationService;
        this.inheritanceResolver = inheritanceResolver;
        this.settingsService = settingsService;
        this.registryQueries = registryQueries;
        this.registryPropertyLoader = registryPropertyLoader;
        this.logger = logger;
    }

    /// <summary>
    /// Order matters: access rights, templates and loaded values must exist before inheritance
    /// merging and row building, because both read and mutate the same propertyValues dictionary.
    /// Column building runs after merging but does not depend on its outcome.
    /// </summary>
    public async Task<BpViewModel> GetRegistryAsync(
        BusinessProcessRegistryRequest request,
        UserDto user,
        CancellationToken ct = default)
    {
        // The activity is null when no listener samples the source, which is why every tag and
        // status call below uses the null-conditional operator.
        using var activity = ProcessModelingDiagnostics.Source.StartActivity(
            "registry.read", ActivityKind.Internal);
        activity?.SetTag("registry.tree_type", request.TreeType.ToString());
        activity?.SetTag("registry.include_tasks", request.IncludeTasks);
        activity?.SetTag("registry.level", request.Level);
        try
        {
        logger.LogInformation("Getting registry for SpaceId={SpaceId}, TreeType={TreeType}, Level={Level}",
            request.SpaceId, request.TreeType, request.Level);

        // An empty model with both lists initialised is returned on every early exit, so callers
        // never receive null collections.
        var result = new BpViewModel { Props = [], Data = [] };

        // 1. Get space subtree
        var allNodes = await treeQueryService.GetSubtreeAsync(user, request.TreeType, request.SpaceId, ct);

        // No nodes means the user sees nothing under this space, or the space does not exist; both
        // cases produce the empty result rather than an error.
        if (allNodes.Count == 0)
        {
            logger.LogWarning("No tree nodes found for SpaceId={SpaceId}", request.SpaceId);
            return result;
        }

        // The subtree is expected to include the space node itself; First throws
        // InvalidOperationException if it does not. The depth filter is relative to this node:
        // with the space at depth 2 and Level 1, only nodes at depth 3 or less remain.
        var space = allNodes.First(n => n.Id == request.SpaceId);
        var spaceDepth = space.Depth;

        // Filter to nodes within depth limit
        var filteredNodes = allNodes
            .Where(n => n.Depth - spaceDepth <= request.Level)
            .ToList();

        // 2. Separate process nodes (registry rows)
        var processNodes = filteredNodes
            .Where(n => !string.IsNullOrEmpty(n.ProcessNumber) || n.IsSpace)
            .ToList();

        // The space node also counts as a process node when IsSpace is set, so this empty case is
        // reached only when neither the space nor any node in range qualifies.
        if (processNodes.Count == 0)
        {
            return result;
        }

        // 3. Get access rights for process nodes
        var accessRights = await GetAccessRightsAsync(user, processNodes, ct);

        // 4. Get property templates for maps
        var mapIds = processNodes.Select(n => n.Id).Distinct().ToHashSet();
        activity?.SetTag("registry.maps", mapIds.Count);
        // Templates are loaded for the set of map ids being shown, and property types are indexed
        // by id so each template's TypeId can be resolved to its editor and data types later.
        var templates = await registryQueries.LoadPropertyTemplatesForRegistryAsync(mapIds, request.TreeType, ct);
        var propertyTypes = (await propertyTypeService.GetAll(ct))
            .ToDictionary(pt => pt.Id);

        // 5. Load property values for all nodes
        var inheritanceTemplates = templates
            .Select(t => new WelveLia.Services.ProcessModeling.Map.PropertyTemplateInfo
            {
                PropertyTemplateId = t.Id,
                Name = t.Name,
                DisplayName = t.DisplayName,
                TypeId = t.TypeId,
                IsInheritance = t.IsInheritance
            }).ToList();

        // The loader returns the direct property values keyed by node id, per-node metadata (map,
        // branch, node type) and the map read states keyed by (map, branch); the read states are
        // later reused for task rows.
        var loaded = await registryPropertyLoader.LoadAsync(mapIds, request.TreeType, inheritanceTemplates, ct);
        var (propertyValues, nodeMeta) = loaded;
        activity?.SetTag("registry.templates", templates.Count);
        activity?.SetTag("registry.property_nodes", propertyValues.Count);

        // 5b. Merge inherited property values (StaticRule, CurrentProcessProperty, etc.)
        try
        {
            // Merging updates propertyValues in place, so if it throws partway, values merged by
            // earlier resolver calls stay and the rest of the nodes keep only their direct values.
            // Cancellation is not caught and ends the whole request.
            await MergeInheritedPropertiesAsync(nodeMeta, inheritanceTemplates, propertyValues, request.TreeType, loaded.Maps, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Failed to resolve inheritance for registry. Using direct values only.");
        }

        // 5c. Cascade column values are not pre-filled.
        Dictionary<Guid, Dictionary<int, string>>? cascadeByMapId = null;

        // 6. Build property list
        result.Props = await BuildProps(templates, propertyTypes, ct);
        // Sorting and id unification run on the finished column list, after the system columns and
        // the approval filtering applied in BuildProps.
        RegistryViewBuilder.SortProperties(result.Props);
        RegistryViewBuilder.UnifyCascadePropertyIds(result.Props);

        // 7. Load process links
        var nodeIds = processNodes.Select(n => n.Id).ToHashSet();
        // Links are keyed by the referenced map id; nodes absent from this dictionary get the
        // no-prop marker in their processLinks cell.
        var nodeLinks = await GetNodesLinksAsync(nodeIds, request.TreeType, ct);

        // Built from all nodes, not only the depth-filtered ones. Grouping by id takes the first
        // entry per id, so a node listed twice does not make ToDictionary throw on a duplicate
        // key.
        var mapMetaById = allNodes
            .GroupBy(n => n.Id)
            .ToDictionary(g => g.Key, g => new RegistryMapMeta((int)g.First().Level, g.First().Notation));

        // 8. Build rows
        result.Data = await BuildRows(
            processNodes, request.TreeType, request.IncludeTasks, space.Id, spaceDepth,
            accessRights, propertyValues, nodeMeta, mapMetaById, templates, propertyTypes, cascadeByMapId,
            nodeLinks, loaded.Maps, ct);

        // Runs after all rows exist, since it works on the complete column list and row data
        // together.
        RegistryViewBuilder.HideEmptyProperties(result);

        activity?.SetTag("registry.rows", result.Data.Count);
        logger.LogInformation("Registry built: {PropCount} props, {DataCount} rows",
            result.Props.Count, result.Data.Count);

        return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The exception is recorded on the activity and rethrown unchanged; cancellation
            // bypasses this handler, so cancelled reads are not marked as errors.
            activity?.AddException(ex);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Uses the same template-to-column mapping, sorting and approval filtering as the registry
    /// read, so the available columns match what GetRegistryAsync would produce.
    /// </summary>
    public async Task<List<BpPropViewModel>> GetAvailableColumnsAsync(UserDto user, CancellationToken ct = default)
    {
        var propertyTypes = (await propertyTypeService.GetAll(ct))
            .ToDictionary(pt => pt.Id);

        // Called with an empty map id set and the analytic tree type; no node or space narrows the
        // template query here.
        var templates = await registryQueries.LoadPropertyTemplatesForRegistryAsync(
            Array.Empty<Guid>(), TreeType.Analytic, ct);

        var props = await BuildProps(templates, propertyTypes, ct);

        RegistryViewBuilder.SortProperties(props);
        RegistryViewBuilder.UnifyCascadePropertyIds(props);
        return props;
    }

    /// <summary>
    /// Loads version values for all map IDs and merges inherited non-null values
    /// into the property values dictionary.
    /// </summary>
    private async Task MergeInheritedPropertiesAsync(
        Dictionary<Guid, RegistryNodeMeta> nodeMeta,
        IReadOnlyList<PropertyTemplateInfo> sharedTemplates,
        Dictionary<Guid, List<WelveLia.Domain.ProcessModeling.Aggregates.PropertyStateBase>> propertyValues,
        TreeType treeType,
        IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState> readStates,
        CancellationToken ct)
    {
        // With no node metadata there is nothing to resolve, and the registry queries below are
        // skipped entirely.
        if (nodeMeta.Count == 0)
            return;

        // Use templates already identified as inheritance
        var currentInheritanceTemplates = sharedTemplates
            .Where(t => t.IsInheritance)
            .ToList();

        // Bpmn: look up the latest published version for each map.
        if (treeType == TreeType.Bpmn)
        {
            // In BPMN trees every node is resolved in one batch, against the latest published
            // version number of its map.
            var publishedVersions = await registryQueries.LoadLatestPublishedVersionsAsync(
                nodeMeta.Values.Select(m => m.MapId).Distinct().ToList(), ct);

            await ResolveAndMergeInheritanceAsync(
                nodeMeta.ToList(), currentInheritanceTemplates, propertyValues, TreeType.Bpmn, publishedVersions, readStates, ct);
            return;
        }

        // Other trees: entries whose branch has a source version are resolved against that version.
        var versionByBranchId = await registryQueries.LoadVersionNumbersBySourceBranchAsync(
            nodeMeta.Values.Select(m => m.BranchId).ToHashSet(), ct);

        // In other trees, a branch with no source version is resolved in analytic mode with no
        // version map; entries whose branch has one are handled below in BPMN mode against that
        // version.
        var analyticEntries = nodeMeta
            .Where(entry => !versionByBranchId.ContainsKey(entry.Value.BranchId))
            .ToList();

        // These entries use only the templates already flagged IsInheritance; an empty list here
        // makes the call return without querying.
        await ResolveAndMergeInheritanceAsync(
            analyticEntries, currentInheritanceTemplates, propertyValues, TreeType.Analytic, null, readStates, ct);

        var versionEntries = nodeMeta
            .Where(entry => versionByBranchId.ContainsKey(entry.Value.BranchId))
            .ToList();
        if (versionEntries.Count == 0)
            return;

        // Each map takes the version of the first of its entries that has one; DistinctBy keeps
        // ToDictionary from failing when several nodes share a map.
        var versionByMapId = versionEntries
            .Select(entry => entry.Value)
            .DistinctBy(meta => meta.MapId)
            .ToDictionary(meta => meta.MapId, meta => versionByBranchId[meta.BranchId]);

        // The inheritance template ids come from the versions themselves, so a template can be
        // inherited in a version even if it is not flagged IsInheritance in the shared list.
        var inheritanceTemplateIdsByMapId = await registryQueries.LoadVersionInheritanceTemplateIdsAsync(versionByMapId, ct);

        // Entries sharing the same set of inheritance templates are resolved together.
        foreach (var group in versionEntries
            .GroupBy(entry => inheritanceTemplateIdsByMapId.GetValueOrDefault(entry.Value.MapId)
                ?? new HashSet<int>(), HashSet<int>.CreateSetComparer()))
        {
            // Maps with no stored ids fall into the empty-set group, which ends up with no
            // templates and is skipped. The set comparer groups by content: maps with {3, 5} and
            // {5, 3} go into one resolver call. Matching templates are copied with IsInheritance
            // forced to true.
            var groupTemplates = sharedTemplates
                .Where(template => group.Key.Contains(template.PropertyTemplateId))
                .Select(template => template with { IsInheritance = true })
                .ToList();
            await ResolveAndMergeInheritanceAsync(
                group.ToList(), groupTemplates, propertyValues, TreeType.Bpmn, versionByMapId, readStates, ct);
        }
    }

    /// <summary>
    /// Resolves inheritance properties via IPropertyInheritanceResolver for the given map IDs
    /// and merges resolved values into the propertyValues dictionary.
    /// </summary>
    private async Task ResolveAndMergeInheritanceAsync(
        IReadOnlyList<KeyValuePair<Guid, RegistryNodeMeta>> entries,
        List<PropertyTemplateInfo> inheritanceTemplates,
        Dictionary<Guid, List<WelveLia.Domain.ProcessModeling.Aggregates.PropertyStateBase>> propertyValues,
        TreeType treeType,
        IReadOnlyDictionary<Guid, int>? publishedVersionByMapId,
        IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState> readStates,
        CancellationToken ct)
    {
        // Either an empty template list or no entries means nothing can be resolved, and the
        // resolver is not called.
        if (inheritanceTemplates.Count == 0 || entries.Count == 0)
            return;

        // Every value whose template id is in this set is replaced after resolution, whether it
        // came from the loader or from the placeholders built below.
        var inheritanceTemplateIds = inheritanceTemplates.Select(t => t.PropertyTemplateId).ToHashSet();

        var batchRequests = entries.Select(kvp =>
        {
            var (nodeId, meta) = kvp;
            // A node that already has values passes only its NodePropertyState entries to the
            // resolver. A node with none gets one empty placeholder per inheritance template so
            // the resolver still has slots to fill.
            var jsonProps = propertyValues.TryGetValue(nodeId, out var existing)
                ? existing.OfType<WelveLia.Domain.ProcessModeling.Aggregates.NodePropertyState>().ToList()
                : inheritanceTemplates.Select(t => new WelveLia.Domain.ProcessModeling.Aggregates.NodePropertyState
                {
                    PropertyTemplateId = t.PropertyTemplateId
                }).ToList();
            // The request carries the registry node id for keying results and the element's own
            // node id within its map for the resolver.
            return new InheritanceBatchRequest(nodeId, meta.MapId, meta.BranchId, meta.NodeId, jsonProps);
        }).ToList();

        var resolvedByNode = await inheritanceResolver.ResolveBatchAsync(
            batchRequests,
            inheritanceTemplates,
            ct,
            treeType,
            publishedVersionByMapId,
            readStates);

        // Only nodes returned by the resolver are touched; any node left out keeps its values,
        // including values for inheritance templates.
        foreach (var (nodeId, mergedProperties) in resolvedByNode)
        {
            // Inherited values can appear for nodes that had no direct values at all, so the list
            // is created on demand.
            if (!propertyValues.TryGetValue(nodeId, out var propsForNode))
            {
                propsForNode = [];
                propertyValues[nodeId] = propsForNode;
            }

            // Remove stale inheritance entries (including our fake ones)
            propsForNode.RemoveAll(p => inheritanceTemplateIds.Contains(p.PropertyTemplateId));

            // Re-add only successfully resolved inheritance values
            foreach (var mp in mergedProperties)
            {
                // Skip entries without any actual value
                if (string.IsNullOrEmpty(mp.Value)
                    && (mp.CatalogRowValues == null || mp.CatalogRowValues.Count == 0)
                    && (mp.OrgStructValues == null || mp.OrgStructValues.Count == 0)
                    && (mp.FileEntities == null || mp.FileEntities.Count == 0))
                    continue;

                // Only values with text, catalog rows, org-structure entries or files are added
                // back, so a template whose resolved value is empty is simply absent and its cell
                // later shows the no-prop marker.
                propsForNode.Add(new WelveLia.Domain.ProcessModeling.Aggregates.NodePropertyState
                {
                    PropertyId = mp.PropertyId,
                    PropertyTemplateId = mp.PropertyTemplateId,
                    Value = mp.Value,
                    AdditionalValue = mp.AdditionalValue,
                    CatalogRowValues = mp.CatalogRowValues,
                    OrgStructValues = mp.OrgStructValues,
                    FileEntities = mp.FileEntities
                });
            }
        }
    }

    /// <summary>
    /// System columns from RegistrySystemProperties come first, then one column per template
    /// ordered by DisplayName. A template whose TypeId has no matching property type gets "string"
    /// for both Type and BaseType.
    /// </summary>
    private async Task<List<BpPropViewModel>> BuildProps(
        IReadOnlyList<RegistryTemplateInfo> templates,
        Dictionary<int, PropertyTypeDto> propertyTypes,
        CancellationToken ct)
    {
        var props = new List<BpPropViewModel>();

        // System columns come first.
        props.AddRange(RegistrySystemProperties.GetAll());

        foreach (var t in templates.OrderBy(t => t.DisplayName))
        {
            propertyTypes.TryGetValue(t.TypeId, out var type);
            // For directory data types the data type overrides the editor type, so both Type and
            // BaseType become "directory"; other types use EditorType for Type and DataType for
            // BaseType.
            var isDirectory = type?.DataType == "directory";

            var prop = new BpPropViewModel
            {
                Id = t.Id,
                Name = t.Name,
                DisplayName = t.DisplayName,
                Type = isDirectory ? "directory" : (type?.EditorType ?? "string"),
                TypeId = t.TypeId,
                BaseType = isDirectory ? "directory" : (type?.DataType ?? "string"),
                Hidden = false,
                IsInheritance = t.IsInheritance,
                IsSystem = t.IsSystem
            };
            props.Add(prop);
        }

        // Approval columns are hidden when the approval workflow is off.
        var approvalEnabled = await settingsService.IsApprovalEnabled(ct);
        // Filtering by id removes the approval stage and approval date system columns; row cells
        // for them are still filled, but without a column they are not described in Props.
        if (!approvalEnabled)
        {
            props.RemoveAll(p => p.Id == RegistrySystemProperties.ApprovalStageProp.Id
                              || p.Id == RegistrySystemProperties.ApprovalDateProp.Id);
        }

        return props;
    }

    /// <summary>
    /// Every node gets an entry: true only when the returned roles for its id include the Reader
    /// flag, false when the service returns null or has no entry for that id.
    /// </summary>
    private async Task<Dictionary<Guid, bool>> GetAccessRightsAsync(
        UserDto user,
        List<TreeQueryService.TreeNodeDto> nodes,
        CancellationToken ct)
    {
        var result = new Dictionary<Guid, bool>();

        // Ids are sent and looked up as strings, so the dictionary key must be the Guid's default
        // string form to match.
        var mapIds = nodes.Select(n => n.Id.ToString()).ToList();

        var operations = await accessEvaluationService.GetOperationsOnResources(
            user, AccessRuleResourceType.Map, mapIds, true, ct);

        foreach (var node in nodes)
        {
            var mapId = node.Id.ToString();
            if (operations != null && operations.TryGetValue(mapId, out var role))
            {
                result[node.Id] = role.HasFlag(AccessRole.Reader);
            }
            else
            {
                result[node.Id] = false;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds registry row view-models from process nodes and their properties.
    /// </summary>
    private async Task<List<RegistryRow>> BuildRows(
        List<TreeQueryService.TreeNodeDto> processNodes,
        TreeType treeType,
        bool includeTasks,
        Guid spaceId,
        int spaceDepth,
        Dictionary<Guid, bool> accessRights,
        Dictionary<Guid, List<WelveLia.Domain.ProcessModeling.Aggregates.PropertyStateBase>> propertyValues,
        Dictionary<Guid, RegistryNodeMeta> nodeMeta,
        Dictionary<Guid, RegistryMapMeta> mapMetaById,
        IReadOnlyList<RegistryTemplateInfo> templates,
        Dictionary<int, PropertyTypeDto> propertyTypes,
        Dictionary<Guid, Dictionary<int, string>>? cascadeByMapId,
        Dictionary<Guid, string> nodeLinks,
        IReadOnlyDictionary<(Guid MapId, Guid BranchId), MapReadState> readStates,
        CancellationToken ct)
    {
        // Both lookups are keyed by template id; a template whose TypeId is unknown is formatted
        // as "string". ToDictionary throws if two templates share an id.
        var templateDataTypes = templates.ToDictionary(
            t => t.Id,
            t => propertyTypes.TryGetValue(t.TypeId, out var pt) ? pt.DataType : "string");
        var templateShowAdditionalInfo = templates.ToDictionary(
            t => t.Id, t => t.ShowIsAdditionalInfo);

        var rows = new List<RegistryRow>();

        // Load BPMN processes for task scanning
        var bpmnProcesses = includeTasks
            ? processNodes.Where(n => n.Notation == "bpmn" && accessRights.GetValueOrDefault(n.Id, true)).ToList()
            : new List<TreeQueryService.TreeNodeDto>();

        // Task rows are limited to the BPMN element types in this set, both when listing
        // applicability pairs and when scanning read states.
        var taskElements = BpmnElements.TaskElements.ToHashSet();

        // Every distinct (map, elementType) pair shown in the registry; resolved to one applicable
        // template set per element in a single registry query.
        var mapElements = processNodes
            .Where(n => n.Id != spaceId)
            .Select(n => nodeMeta.GetValueOrDefault(n.Id))
            .OfType<RegistryNodeMeta>()
            .Select(owner => new RegistryMapElement(owner.MapId, owner.NodeType))
            .Concat(bpmnProcesses.SelectMany(process =>
                taskElements.Select(elementType => new RegistryMapElement(process.Id, elementType))))
            .Distinct()
            .ToList();

        // BPMN trees use published template bindings; other trees resolve bound templates by element scope.
        var reader = treeType == TreeType.Bpmn
            ? (IRegistryTemplateApplicability)new PublishedTemplateApplicability(
                await registryQueries.LoadPublishedTemplateBindingsAsync(
                    mapElements.Select(element => element.MapId).ToHashSet(), ct))
            : new AnalyticTemplateApplicability(
                mapMetaById,
                await registryQueries.LoadBoundTemplatesByElementAsync(
                    mapElements
                        .Where(element => mapMetaById.ContainsKey(element.MapId))
                        .Select(element => mapMetaById[element.MapId].ScopeOf(element.ElementType))
                        .ToList(), ct));

        // Process rows
        foreach (var node in processNodes)
        {
            // The space node is never a row; its direct children get an empty ParentId and so
            // become roots in TreeSort.
            if (node.Id == spaceId) continue;
            // Every process node has an entry from GetAccessRightsAsync, so the true default
            // applies only to ids outside that dictionary.
            var hasAccess = accessRights.GetValueOrDefault(node.Id, true);
            var depth = node.Depth - spaceDepth;

            // Example: a node whose parent is the space gets an empty string; a node with no
            // parent also gets an empty string; any other parent id is written in its Guid string
            // form.
            var parentId = node.ParentId == spaceId ? string.Empty : node.ParentId?.ToString() ?? string.Empty;

            // These fixed keys come before the template cells. Template names are used as keys in
            // the same dictionary, so a template named like one of these keys overwrites it, and
            // among templates sharing a name the later one wins.
            Dictionary<string, object> props = new()
            {
                ["notationElementName"] = null!,
                ["process_name"] = node.Title ?? string.Empty,
                ["process_number"] = node.ProcessNumber ?? string.Empty,
                ["processLinks"] = nodeLinks.GetValueOrDefault(node.Id, "<no-prop>"),
                ["approval_stage"] = node.Status.ToString(),
                ["approval_date"] = node.ApproveDate?.ToString("o")!
            };

            // A row the user cannot read still shows its name, number, links and approval fields,
            // but every template cell is replaced by the access-denied marker.
            if (!hasAccess)
            {
                foreach (var template in templates)
                {
                    props[template.Name] = "<access-denied>";
                }
            }
            else
            {
                propertyValues.TryGetValue(node.Id, out var nodeProps);
                var meta = nodeMeta.TryGetValue(node.Id, out var elementMeta) ? elementMeta : null;
                // With no node metadata the applicable set is null, which IsTemplateApplicable
                // treats as unconstrained, so every template is then looked up in the node's
                // values.
                IReadOnlySet<int>? applicableTemplateIds = meta != null ? reader.ForElement(meta.MapId, meta.NodeType) : null;
                foreach (var template in templates)
                {
                    var dataType = templateDataTypes.GetValueOrDefault(template.Id, "string");
                    var showAdditionalInfo = templateShowAdditionalInfo.GetValueOrDefault(template.Id, false);

                    props[template.Name] = ResolveProcessPropertyCell(template, nodeProps, applicableTemplateIds, dataType, showAdditionalInfo);
                }
            }

            // Level is relative to the space: a node one level below the space has Level 1. MapId
            // is the node's own id because each process row is its own map.
            rows.Add(new RegistryRow
            {
                Id = node.Id,
                ParentId = parentId,
                Level = depth,
                IsTask = false,
                MapId = node.Id,
                Properties = props
            });
        }

        // Task rows
        if (includeTasks && bpmnProcesses.Count > 0)
        {
            // Only readable BPMN maps are keys here, so read states of other maps, or maps the
            // user cannot read, yield no task rows.
            var processNodeMap = bpmnProcesses.ToDictionary(p => p.Id, p => p);

            // Each read state is keyed by map and branch, so every loaded branch of a process map
            // contributes its own task rows.
            foreach (var readState in readStates.Values)
            {
                if (!processNodeMap.TryGetValue(readState.MapId, out var process)) continue;

                // Process and task depths are relative to the space; BuildTaskRow places each task
                // one level below its process.
                var depth = process.Depth - spaceDepth;
                foreach (var task in readState.Nodes.Where(n => taskElements.Contains(n.Type)))
                {
                    // Applicability is looked up by the task's element type within its map; the
                    // same reader answered the process rows.
                    var instance = reader.ForElement(readState.MapId, task.Type);
                    rows.Add(BuildTaskRow(
                        task.Id, task.Type, task.Data.Label ?? string.Empty,
                        process, spaceId, depth, templates, templateDataTypes, propertyValues, instance, templateShowAdditionalInfo));
                }
            }
        }

        // Task rows were appended after all process rows; sorting moves each task under its
        // process row.
        return TreeSort(rows);
    }

    /// <summary>
    /// Whether a property is part of the element's user type. System templates and missing
    /// snapshots are unconstrained.
    /// </summary>
    private static bool IsTemplateApplicable(RegistryTemplateInfo template, IReadOnlySet<int>? applicableTemplateIds) =>
        template.IsSystem || applicableTemplateIds == null || applicableTemplateIds.Contains(template.Id);

    /// <summary>
    /// Resolves one registry cell: the no-prop marker when the element's user type
    /// does not include the property or the property has no resolved state.
    /// </summary>
    internal static object ResolveProcessPropertyCell(
        RegistryTemplateInfo template,
        IReadOnlyList<WelveLia.Domain.ProcessModeling.Aggregates.PropertyStateBase>? props,
        IReadOnlySet<int>? applicableTemplateIds,
        string dataType,
        bool showAdditionalInfo)
    {
        // System templates and a null applicable set always pass; otherwise a template outside the
        // element's set yields the no-prop marker even if a value is stored.
        if (!IsTemplateApplicable(template, applicableTemplateIds))
        {
            return "<no-prop>";
        }

        // Only the first stored value for the template is used. Example: template 7 applies and
        // the node has no entry with template id 7, so the cell is the no-prop marker.
        var property = props?.FirstOrDefault(p => p.PropertyTemplateId == template.Id);
        return property != null ? FormatPropertyValue(property, dataType, showAdditionalInfo) : "<no-prop>";
    }

    private static object FormatPropertyValue(WelveLia.Domain.ProcessModeling.Aggregates.PropertyStateBase property, string dataType, bool showAdditionalInfo = false)
    {
        // Container data types are serialized only from a NodePropertyState with a non-empty
        // collection; any other state type, or an empty collection, falls through to the checks
        // below.
        if (property is WelveLia.Domain.ProcessModeling.Aggregates.NodePropertyState np)
        {
            switch (dataType)
            {
                case "directory":
                    if (np.CatalogRowValues is { Count: > 0 })
                    {
                        // Each catalog row becomes a view model with its main and additional field
                        // values, types and aliases; a missing additional field value becomes an
                        // empty string, while its type and alias stay null.
                        return JsonSerializer.Serialize(
                            WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs.CatalogPropertyValues.Complete(np.CatalogRowValues)
                                .Select(row => new CatalogPropertyViewModel
                                {
                                    Id = row.RowId,
                                    MainFieldValue = row.MainFieldValue.Value?.ToString(),
                                    AdditionalFieldValue = row.AdditionFieldValue?.Value?.ToString() ?? string.Empty,
                                    MainFieldType = row.MainFieldValue.BaseTypeName,
                                    AdditionalFieldType = row.AdditionFieldValue?.BaseTypeName,
                                    AdditionalFieldAlias = row.AdditionFieldValue?.Alias,
                                    MainFieldAlias = row.MainFieldValue.Alias
                                }));
                    }
                    break;

                case "tree":
                    if (np.OrgStructValues is { Count: > 0 })
                    {
                        // Without the additional-info flag each org-structure value is copied with
                        // an empty AdditionalValue, so the extra details are not sent to the grid.
                        return JsonSerializer.Serialize(
                            showAdditionalInfo
                                ? np.OrgStructValues
                                : np.OrgStructValues.Select(v => v with { AdditionalValue = [] }));
                    }
                    break;

                case "file":
                    if (np.FileEntities is { Count: > 0 })
                    {
                        return JsonSerializer.Serialize(np.FileEntities);
                    }
                    break;
            }
        }

        // Container types without value: treat as no property
        if (dataType is "directory" or "tree" or "file")
        {
            // Reaching this point with a container type means no collection value was present, and
            // the plain Value text is never shown for these types.
            return "<no-prop>";
        }

        // For link types, serialize Value as the link and AdditionalValue as the title
        if (dataType == "link")
        {
            // A link cell needs either a link or a title; when both are empty the no-prop marker
            // is returned instead of a JSON object of nulls.
            if (string.IsNullOrEmpty(property.Value) && string.IsNullOrEmpty(property.AdditionalValue))
                return "<no-prop>";

            // Default serializer options keep the property names as written. Example: Value "x"
            // and AdditionalValue "" give {"Link":"x","Title":""}.
            return JsonSerializer.Serialize(new
            {
                Link = property.Value,
                Title = property.AdditionalValue
            });
        }

        // Plain values
        if (!string.IsNullOrEmpty(property.Value))
        {
            // Any other data type shows the raw Value text; an empty or null Value gives the
            // no-prop marker.
            return property.Value;
        }

        return "<no-prop>";
    }

    private static RegistryRow BuildTaskRow(
        Guid taskId,
        string type,
        string label,
        TreeQueryService.TreeNodeDto process,
        Guid spaceId,
        int processLevel,
        IReadOnlyList<RegistryTemplateInfo> templates,
        Dictionary<int, string> templateDataTypes,
        Dictionary<Guid, List<WelveLia.Domain.ProcessModeling.Aggregates.PropertyStateBase>> propertyValues,
        IReadOnlySet<int>? applicableTemplateIds,
        Dictionary<int, bool> templateShowAdditionalInfo)
    {
        // Task rows carry a version of 0 and the element type as notationElementName, take
        // approval fields from the owning process, and never have a process number or links.
        Dictionary<string, object> props = new()
        {
            ["version"] = 0,
            ["notationElementName"] = type,
            ["process_name"] = label,
            ["process_number"] = string.Empty,
            ["processLinks"] = "<no-prop>",
            ["approval_stage"] = process.Status.ToString(),
            ["approval_date"] = process.ApproveDate?.ToString("o")!
        };

        // Task values are looked up by the task element's id in the same dictionary as the process
        // values, including any inherited values merged there.
        propertyValues.TryGetValue(taskId, out var taskProps);

        foreach (var template in templates)
        {
            // Same rule as ResolveProcessPropertyCell: an inapplicable template shows the no-prop
            // marker without reading stored values.
            if (!IsTemplateApplicable(template, applicableTemplateIds))
            {
                props[template.Name] = "<no-prop>";
                continue;
            }

            var property = taskProps?.FirstOrDefault(p => p.PropertyTemplateId == template.Id);
            var dataType = templateDataTypes.GetValueOrDefault(template.Id, "string");
            var showAdditionalInfo = templateShowAdditionalInfo.GetValueOrDefault(template.Id, false);
            props[template.Name] = property != null
                ? FormatPropertyValue(property, dataType, showAdditionalInfo)
                : "<no-prop>";
        }

        // The task's parent is its process row, unless the process is the space itself, in which
        // case the task becomes a root.
        return new RegistryRow
        {
            Id = taskId,
            ParentId = process.Id == spaceId ? string.Empty : process.Id.ToString(),
            Level = processLevel + 1,
            IsTask = true,
            MapId = process.Id,
            Properties = props
        };
    }

    /// <summary>
    /// Returns one JSON string per referenced map, listing the maps that link to it; maps with no
    /// incoming links have no entry.
    /// </summary>
    private async Task<Dictionary<Guid, string>> GetNodesLinksAsync(
        HashSet<Guid> nodeIds,
        TreeType treeType,
        CancellationToken ct)
    {
        var links = await registryQueries.LoadProcessLinksAsync(nodeIds, treeType, ct);

        if (links.Count == 0)
            return [];

        var result = new Dictionary<Guid, string>();
        // Each referenced map collects links from every parent map found; the second constructor
        // argument is always 0 and the last is always null.
        foreach (var group in links.GroupBy(r => r.ReferencedMapId))
        {
            var serialized = group
                .Select(r => new WelveLia.ViewModels.LinksByProcessDto(
                    r.ParentMapId, 0, r.Identifier ?? string.Empty, r.Title, null))
                .ToList();
            // Camel-case naming makes the link properties start lowercase in the JSON, unlike the
            // link cells produced by FormatPropertyValue.
            result[group.Key] = JsonSerializer.Serialize(serialized, LinksSerializerOptions);
        }

        return result;
    }

    /// <summary>
    /// A single shared options instance lets System.Text.Json reuse its cached type metadata across
    /// calls.
    /// </summary>
    private static readonly JsonSerializerOptions LinksSerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Tree-sorts rows in DFS pre-order using a parent→children index.
    /// </summary>
    private static List<RegistryRow> TreeSort(List<RegistryRow> data)
    {
        // Children lists keep input order, so siblings come out in the order they were added:
        // process rows in node order, then task rows.
        var childrenMap = new Dictionary<string, List<RegistryRow>>();
        var roots = new List<RegistryRow>();
        // Parent ids are compared as strings, so they must use the Guid's default string form to
        // match these row ids.
        var rowIds = data.Select(r => r.Id.ToString()).ToHashSet();

        foreach (var row in data)
        {
            var parent = row.ParentId;
            // An empty ParentId, or one that names no row here, makes the row a root.
            if (string.IsNullOrEmpty(parent) || !rowIds.Contains(parent))
            {
                roots.Add(row);
            }
            else
            {
                if (!childrenMap.TryGetValue(parent, out var list))
                {
                    list = [];
                    childrenMap[parent] = list;
                }
                list.Add(row);
            }
        }

        // Rows are visited only from roots. A row whose ParentId names no row in the list is
        // treated as a root. An example is a process whose parent is a node without a
        // process number.
        var result = new List<RegistryRow>(data.Count);
        // Recursion depth equals the tree depth. Example: rows A (root), B (parent A) and task T
        // (parent A) come out as A, B, T.
        void Traverse(RegistryRow node)
        {
            result.Add(node);
            if (childrenMap.TryGetValue(node.Id.ToString(), out var children))
            {
                foreach (var child in children)
                    Traverse(child);
            }
        }

        // Roots are visited in input order, and each root's whole subtree is emitted before the
        // next root.
        foreach (var root in roots)
            Traverse(root);

        return result;
    }
}
