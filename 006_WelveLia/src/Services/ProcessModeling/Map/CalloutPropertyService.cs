/*
 * Builds the property lists shown in callouts attached to map nodes.
 * FillCalloutsWithPropertiesAsync groups callouts by the parent node they point at and trims each
 * node's selected template IDs to those its notation element allows at the map's level. It then
 * loads that node's property states through the materializer and attaches display names and
 * readable values. ResolveCalloutPropsAsync does the same for a single parent node, without the
 * level filter. Both use LoadTemplateMetadataAsync, which prefers published snapshots for product
 * trees, and ResolvePropertyValue, which turns catalog, org-structure and file payloads into
 * comma-joined text.
 */
using WelveLia.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Enums;
using WelveLia.Shared.ViewModels.ProcessModeling;

namespace WelveLia.Services.ProcessModeling.Map
{
    /// <summary>
    /// Resolves callout node properties.
    /// </summary>
    public sealed class CalloutPropertyService : ICalloutPropertyService
    {
        /// <summary>
        /// Every query made through this context uses AsNoTracking, so nothing loaded here is
        /// tracked for saving.
        /// </summary>
        private PSDatabaseContext _db;
        private IPropertyMaterializerService _propertyMaterializerService;
        private IPropertyTypeService _propertyTypeService;
        private ILogger<CalloutPropertyService> _logger;

        public CalloutPropertyService(
            PSDatabaseContext db,
            IPropertyMaterializerService propertyMaterializerService,
            IPropertyTypeService propertyTypeService,
            ILogger<CalloutPropertyService> logger)
        {
            _db = db;
            _propertyMaterializerService = propertyMaterializerService;
            _propertyTypeService = propertyTypeService;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task<List<MapCalloutDto>> FillCalloutsWithPropertiesAsync(
            List<MapCalloutDto> callouts,
            List<MapNodeDto> nodes,
            Guid mapId,
            Guid branchId,
            CancellationToken ct = default)
        {
            // Group callouts by parent node ID
            var calloutsByNode = callouts
                .Where(c => c.Data?.CalloutParentId != null
                            && Guid.TryParse(c.Data.CalloutParentId, out _)
                            && c.Data.CalloutSelectedProps?.Count > 0)
                .GroupBy(c => Guid.Parse(c.Data.CalloutParentId))
                .ToDictionary(g => g.Key, g => g.SelectMany(c => c.Data.CalloutSelectedProps).Distinct().ToList());

            // The grouping above leaves out callouts with a missing or unparsable parent ID or an
            // empty selection, and Distinct merges selections from several callouts on one node.
            // For example, two callouts on node N selecting [1,2] and [2,3] give N → [1,2,3]. The
            // level filter below runs only when at least one node is left.
            if (calloutsByNode.Count > 0)
            {
                // Read MapLevel from database
                var mapLevel = await _db.Maps
                    .AsNoTracking()
                    .Where(m => m.Id == mapId)
                    .Select(m => m.Level)
                    .FirstOrDefaultAsync(ct);

                // Resolve node types for allowed notation elements filtering
                var nodeTypeByNodeId = nodes
                    .Where(n => calloutsByNode.ContainsKey(n.Id))
                    .ToDictionary(n => n.Id, n => n.Type);

                // Load allowed templates per notation element type in separate efficient query
                var templates = await _db.NodeTemplates
                    .AsNoTracking()
                    .Where(nt => nt.Level.LevelNumber == mapLevel
                                 && nt.NotationElement != null
                                 && nodeTypeByNodeId.Values.Contains(nt.NotationElement.Name))
                    .Select(nt => new
                    {
                        NodeTypeName = nt.NotationElement.Name,
                        // ToList() required: EF Core cannot translate ToHashSet() in projections
                        TemplateIds = nt.PropertyTemplates.Select(pt => pt.Id).ToList()
                    })
                    .ToListAsync(ct);

                // Several node templates at this level can share one notation element name, so
                // their template ID lists are merged into one set per name.
                var validTemplatesByNodeType = templates
                    .GroupBy(x => x.NodeTypeName)
                    // ToHashSet() executes in memory
                    .ToDictionary(g => g.Key, g => g.SelectMany(x => x.TemplateIds).ToHashSet());

                foreach (var (nodeId, templateIds) in calloutsByNode)
                {
                    // Pruning happens only when the node appears in nodes and its type has
                    // templates at this level; otherwise the node's list stays unfiltered. If a
                    // type is found but none of its IDs are selected, the list becomes empty and
                    // the node is skipped when loading.
                    if (nodeTypeByNodeId.TryGetValue(nodeId, out var nodeTypeName) &&
                        validTemplatesByNodeType.TryGetValue(nodeTypeName, out var validIds))
                    {
                        // RemoveAll changes the list stored in calloutsByNode itself, so the
                        // loading loop and the per-callout filtering below both see the pruned
                        // IDs. Example: valid {1,3} and selection [1,2,3] leave [1,3].
                        templateIds.RemoveAll(id => !validIds.Contains(id));
                    }
                }
            }

            // Load properties for all referenced nodes in one pass
            var propertiesByNode = new Dictionary<Guid, List<NodePropertyState>>();

            // Nodes are loaded one after another, each call awaited before the next, and nodes
            // whose pruned list is empty are not requested at all.
            foreach (var (nodeId, templateIds) in calloutsByNode.Where(kv => kv.Value.Count > 0))
            {
                try
                {
                    var props = await _propertyMaterializerService
                        .GetNodePropertiesByTemplateIdsAsync(mapId, nodeId, branchId, templateIds, null, ct);
                    // A null or empty result leaves the node out of propertiesByNode, so its
                    // callouts end up with an empty Props list.
                    if (props != null && props.Count > 0)
                        propertiesByNode[nodeId] = props;
                }
                catch (Exception ex)
                {
                    // A failure for one node is logged and that node simply gets no properties;
                    // the remaining nodes are still loaded.
                    _logger.LogWarning(ex,
                        "Failed to load callout properties for Node {NodeId}, Map {MapId}",
                        nodeId, mapId);
                }
            }

            // Load template metadata
            var allTemplateIds = propertiesByNode.Values
                .SelectMany(props => props.Select(p => p.PropertyTemplateId))
                .Distinct()
                .ToList();

            // These defaults remain when no property was loaded; in that case every callout gets
            // empty Props and the metadata is never read.
            Dictionary<int, (string Name, int? TypeId)> templateMetadata = new();
            int? orgStructTypeId = null;
            int? fileTypeId = null;
            HashSet<int> catalogTypeIds = new();

            if (allTemplateIds.Count > 0)
            {
                templateMetadata = await LoadTemplateMetadataAsync(mapId, branchId, allTemplateIds, ct);
                
                var allTypes = await _propertyTypeService.GetAll(ct);
                // Type IDs are picked by editor type: the first "tree" type counts as org
                // structure and the first "Upload" type as file, while the catalog set can hold
                // several IDs. A null ID here never equals a property's non-null type ID, so that
                // branch of ResolvePropertyValue is skipped.
                orgStructTypeId = allTypes.FirstOrDefault(x => x.EditorType == "tree")?.Id;
                fileTypeId = allTypes.FirstOrDefault(x => x.EditorType == "Upload")?.Id;
                catalogTypeIds = allTypes
                    .Where(x => x != null && x.CategoryAlias == "Справочники" && x.EditorType == "dxButton")
                    .Select(x => x.Id)
                    .ToHashSet();
            }

            // Apply properties and metadata to callouts
            var resultCallouts = callouts.Select(callout =>
            {
                // Callouts with a parsable parent ID are rebuilt even if their node was not
                // grouped, for example when their selection was empty; such callouts keep their
                // original selection and get empty Props. All other callouts pass through
                // unchanged.
                if (callout.Data?.CalloutParentId is not null && Guid.TryParse(callout.Data.CalloutParentId, out Guid nodeId))
                {
                    List<int> filteredSelectedProps;
                    if (calloutsByNode.TryGetValue(nodeId, out var validIds))
                    {
                        // Each callout keeps only its own IDs that survived the node's pruning, in
                        // its own order. Example: a callout selecting [2,1] on a node pruned to
                        // [1,3] keeps [1].
                        filteredSelectedProps = callout.Data.CalloutSelectedProps
                            .Where(id => validIds.Contains(id))
                            .ToList();
                    }
                    else
                    {
                        filteredSelectedProps = callout.Data.CalloutSelectedProps;
                    }

                    // Props follow the order returned by the materializer, not the selection
                    // order. A template without metadata gets name "" and a null type ID, which
                    // makes ResolvePropertyValue return the raw Value.
                    var calloutProps = propertiesByNode.TryGetValue(nodeId, out var props)
                        ? props
                            .Where(p => filteredSelectedProps.Contains(p.PropertyTemplateId))
                            .Select(p =>
                            {
                                var (name, typeId) = templateMetadata.TryGetValue(p.PropertyTemplateId, out var meta)
                                    ? meta : ("", null);
                                return new CalloutPropItemDto
                                {
                                    Id = p.PropertyTemplateId,
                                    Name = name,
                                    Value = ResolvePropertyValue(p, typeId, orgStructTypeId, fileTypeId, catalogTypeIds),
                                    FileEntities = p.FileEntities
                                };
                            })
                            .ToList()
                        : new List<CalloutPropItemDto>();

                    // The callout header shows the parent node's label, or "" if the node is not
                    // in nodes; Number and Time are always fixed at "" and 0.
                    var parentNodeName = nodes.FirstOrDefault(n => n.Id == nodeId)?.Data?.Label ?? "";

                    // The with expressions create new records, so elements of the input list are
                    // not modified; members that are not set here are shared with the originals.
                    return callout with
                    {
                        Data = callout.Data with
                        {
                            CalloutSelectedProps = filteredSelectedProps,
                            CalloutProps = new CalloutPropsDto
                            {
                                Props = calloutProps,
                                Name = parentNodeName,
                                Number = "",
                                Time = 0
                            }
                        }
                    };
                }
                return callout;
            }).ToList();

            return resultCallouts;
        }

        /// <inheritdoc />
        public async Task<FlowNodeCalloutPropsViewModel> ResolveCalloutPropsAsync(
            Guid mapId,
            Guid branchId,
            Guid parentNodeId,
            List<int> selectedTemplateIds,
            CancellationToken ct = default)
        {
            // This empty shape is returned when nothing is selected, when loading fails and when
            // no properties come back.
            var result = new FlowNodeCalloutPropsViewModel
            {
                Props = [],
                Name = "",
                Number = "",
                Time = 0
            };

            // Unlike the bulk method, the selected IDs are passed on unchanged, with no level or
            // notation-element filtering.
            if (selectedTemplateIds.Count == 0)
                return result;

            List<NodePropertyState> properties;
            try
            {
                properties = await _propertyMaterializerService
                    .GetNodePropertiesByTemplateIdsAsync(mapId, parentNodeId, branchId, selectedTemplateIds, null, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to resolve callout properties for Node {NodeId}, Map {MapId}",
                    parentNodeId, mapId);
                // Errors are logged and swallowed so the caller always receives a result object.
                return result;
            }

            if (properties is null || properties.Count == 0)
                return result;

            // Load template names and type IDs in one batch
            var templateIds = properties.Select(p => p.PropertyTemplateId).Distinct().ToList();

            var templateMetadata =await LoadTemplateMetadataAsync(mapId, branchId, templateIds, ct);

            // Uses the same editor-type lookups as FillCalloutsWithPropertiesAsync, so both paths
            // classify property types the same way.
            PropertyTypeDto[] allPossibleTypes = await _propertyTypeService.GetAll(ct);
            
            int? orgStructTypeId = allPossibleTypes.FirstOrDefault(x => x.EditorType == "tree")?.Id;
            int? fileTypeId = allPossibleTypes.FirstOrDefault(x => x.EditorType == "Upload")?.Id;
            HashSet<int> catalogTypeIds = allPossibleTypes
                .Where(x => x != null && x.CategoryAlias == "Справочники" && x.EditorType == "dxButton")
                .Select(x => x.Id) // Extract only the ID
                .ToHashSet();

            // Here a null value is replaced with "", while the bulk method passes a null raw Value
            // through unchanged.
            result.Props = properties.Select(p =>
            {
                var (name, typeId) = templateMetadata.TryGetValue(p.PropertyTemplateId, out var meta)
                    ? meta
                    : ("", null);

                return new FlowNodeCalloutPropsItemViewModel
                {
                    Id = p.PropertyTemplateId,
                    Name = name,
                    Value = ResolvePropertyValue(p, typeId, orgStructTypeId, fileTypeId, catalogTypeIds) ?? "",
                    FileEntities = p.FileEntities
                };
            }).ToList();

            return result;
        }

        /// <summary>
        /// Maps template IDs to display name and type ID. For product trees it reads snapshots of
        /// the highest published version taken from this branch, and when a template has several
        /// snapshot rows the first one wins. If there is no published version, or no snapshot
        /// matches, it reads the live PropertyTemplates instead. IDs found in neither source are
        /// missing from the dictionary.
        /// </summary>
        private async Task<Dictionary<int, (string Name, int? TypeId)>> LoadTemplateMetadataAsync(
            Guid mapId,
            Guid branchId,
            List<int> templateIds,
            CancellationToken ct)
        {
            // For product maps, we must prioritize PropertyTemplateSnapshots
            var treeType = await _db.GetTreeTypeByBranchAsync(mapId, branchId, ct);
            if (treeType == TreeType.Product)
            {
                var publishedVersion = await _db.PublishedVersions
                    .AsNoTracking()
                    .Where(p => p.MapId == mapId && p.SourceBranchId == branchId)
                    .OrderByDescending(p => p.PublishedVersionNumber)
                    .FirstOrDefaultAsync(ct);

                if (publishedVersion is not null)
                {
                    var snapshots = await _db.PropertyTemplateSnapshots
                        .AsNoTracking()
                        .Where(s => s.MapId == mapId
                            && s.PublishedVersionNumber == publishedVersion.PublishedVersionNumber
                            && templateIds.Contains(s.PropertyTemplateId))
                        .ToListAsync(ct);

                    // Once any snapshot matches, the IDs without a snapshot are not looked up in
                    // PropertyTemplates, so they have no metadata.
                    if (snapshots.Count > 0)
                        return snapshots
                            .GroupBy(s => s.PropertyTemplateId)
                            .ToDictionary(g => g.Key, g => (g.First().DisplayName, (int?)g.First().TypeId));
                }

                // Reached both when no version is published and when a published version has no
                // matching snapshots.
                _logger.LogDebug("No PropertyTemplateSnapshots found for Product Map {MapId}, Branch {BranchId}. Falling back to PropertyTemplates.", mapId, branchId);
            }

            // For non-product maps or product maps without a publish version yet, use the PropertyTemplate registry
            return await _db.PropertyTemplates
                .AsNoTracking()
                .Where(pt => templateIds.Contains(pt.Id))
                .ToDictionaryAsync(pt => pt.Id, pt => (pt.DisplayName, (int?)pt.TypeId), ct);
        }

        /// <summary>
        /// Resolves the typed property value from the polymorphic PropertyState payload.
        /// Priority: CatalogRowValues → OrgStructValues → FileEntities → PropertyState.Value fallback.
        /// </summary>
        private static string ResolvePropertyValue(
            NodePropertyState prop,
            int? typeId,
            int? orgStructTypeId,
            int? fileTypeId,
            HashSet<int> catalogTypeIds)
        {
            // A null type ID means no metadata was found for the template, so there is no way to
            // pick a typed payload.
            if (typeId is null)
                return prop.Value;

            // Catalog rows: PropertyState.CatalogRowValues holds the deserialized state.
            if (catalogTypeIds.Contains(typeId.Value) && prop.CatalogRowValues is { Count: > 0 })
            {
                // Rows whose main field value is null are skipped. Example: rows "A", null and "B"
                // give "A, B"; if every row is null, the raw Value is used.
                var catalogVal = string.Join(", ", prop.CatalogRowValues
                    .Where(x => x?.MainFieldValue?.Value != null)
                    .Select(x => x.MainFieldValue.Value.ToString()));
                
                return string.IsNullOrEmpty(catalogVal) ? prop.Value : catalogVal;
            }

            // Org-struct records: PropertyState.OrgStructValues holds the deserialized state.
            if (typeId == orgStructTypeId && prop.OrgStructValues is { Count: > 0 })
            {
                var orgVal = string.Join(", ", prop.OrgStructValues
                    .Where(x => !string.IsNullOrEmpty(x.MainValue))
                    .Select(x => x.MainValue));
                
                return string.IsNullOrEmpty(orgVal) ? prop.Value : orgVal;
            }

            // File attachments: PropertyState.FileEntities holds the wrapped components.
            if (typeId == fileTypeId && prop.FileEntities is { Count: > 0 })
            {
                // Entries without a Name are skipped and an Alias is preferred where present.
                // Example: {Name "a.pdf", Alias "Report"} and {Name "b.png", Alias ""} give
                // "Report, b.png".
                var fileVal = string.Join(", ", prop.FileEntities
                    .Where(x => !string.IsNullOrEmpty(x.Name))
                    .Select(x => string.IsNullOrEmpty(x.Alias) ? x.Name : x.Alias));
                
                return string.IsNullOrEmpty(fileVal) ? prop.Value : fileVal;
            }

            // All other scalar types (string, number, date, bool, enum): raw stored string.
            return prop.Value;
        }
    }
}
