/*
 * Refreshes stored node property values in place: catalogue rows and org-structure names are
 * re-read through the data-set facade, and file attachments are replaced with current storage-file
 * metadata. Every public entry point ends in ActualizeCoreAsync, either with the caller's batches
 * or after node types have been derived from map projections. Node types decide which property
 * templates may refresh a property, and each batch is matched only against templates bound to its
 * own node types. Callers see the refreshed values in the same lists they passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Services.ProcessModeling.Map;

public sealed class DynamicPropertyActualizer : IDynamicPropertyActualizer
{
    private PSDatabaseContext _db;
    private IPropertyTypeService _propertyTypeService;
    private IDataSetQueryFacade _dataSetQueryFacade;

    public DynamicPropertyActualizer(
        PSDatabaseContext db,
        IPropertyTypeService propertyTypeService,
        IDataSetQueryFacade dataSetQueryFacade)
    {
        _db = db;
        _propertyTypeService = propertyTypeService;
        _dataSetQueryFacade = dataSetQueryFacade;
    }

    /// <summary>
    /// Каждый <c>DynamicPropertyBatch</c> несёт собственный набор node types.
    /// </summary>
    public Task ActualizeBatchAsync(
        IReadOnlyCollection<DynamicPropertyBatch> batches,
        CancellationToken ct = default)
    {
        return ActualizeCoreAsync(batches, ct);
    }

    public async Task ActualizeAsync(
        List<NodePropertyState> properties,
        Guid mapId,
        Guid branchId,
        CancellationToken ct = default)
    {
        // If no projection matches both map and branch, nodeTypes is empty, the core step drops
        // the batch and nothing is refreshed, not even files.
        var map = await _db.MapProjections.AsNoTracking()
            .FirstOrDefaultAsync(p => p.MapId == mapId && p.BranchId == branchId, ct);

        var nodeTypes = map?.Nodes.Select(x => x.Type).Distinct().ToList()
            ?? [];

        await ActualizeAsync(properties, nodeTypes, ct);
    }

    /// <summary>
    /// Batch-вариант: один IN-запрос по всем картам батча.
    /// </summary>
    public async Task ActualizeBatchAsync(
        List<NodePropertyState> properties,
        HashSet<Guid> mapIds,
        CancellationToken ct = default)
    {
        // Returning early skips the projection query when there is nothing to update.
        if (properties.Count == 0) return;

        // One query covers all maps, and their node types are merged, so every property is matched
        // against the union of types rather than its own map's types; unknown map ids just
        // contribute no types.
        var maps = await _db.MapProjections.AsNoTracking()
            .Where(m => mapIds.Contains(m.MapId))
            .ToListAsync(ct);

        var nodeTypes = maps.SelectMany(m => m.Nodes).Select(x => x.Type).Distinct().ToList();

        await ActualizeAsync(properties, nodeTypes, ct);
    }
    
    public Task ActualizeAsync(
        List<NodePropertyState> properties,
        IReadOnlyCollection<string> nodeTypes,
        CancellationToken ct = default)
    {
        // Wrapping the list as a single batch puts it through the same per-batch filtering as the
        // batch overload.
        return ActualizeCoreAsync([new DynamicPropertyBatch(properties, nodeTypes)], ct);
    }

    /// <summary>
    /// Каждый батч фильтруется по своему набору nodeTypes — чтобы характеристики типа X
    /// не попали к нодам типа Y.
    /// </summary>
    private async Task ActualizeCoreAsync(
        IReadOnlyCollection<DynamicPropertyBatch> batches,
        CancellationToken ct)
    {
        // A batch with no node types is dropped entirely, so even its file attachments are left
        // unrefreshed.
        var activeBatches = batches
            .Where(batch => batch.Properties.Count > 0 && batch.NodeTypes.Count > 0)
            .ToArray();
        var properties = activeBatches.SelectMany(batch => batch.Properties).ToList();
        if (properties.Count == 0) return;

        // Template and type lookups are needed only when some property carries catalogue rows or
        // org-structure values; batches with only files go straight to the file refresh.
        var dynamicBatches = activeBatches
            .Where(batch => batch.Properties.Any(property =>
                property.CatalogRowValues is { Count: > 0 } || property.OrgStructValues is { Count: > 0 }))
            .ToArray();

        if (dynamicBatches.Length > 0)
        {
            // Types of all dynamic batches are merged so bindings load in one query and are split
            // per batch below.
            var nodeTypes = dynamicBatches.SelectMany(batch => batch.NodeTypes).Distinct().ToArray();

            // Each row pairs a node type name with one property template id, so a template bound
            // to several node types appears once per type.
            var bindings = await _db.NodeTemplates.AsNoTracking()
                .Where(x => x.NotationElement != null && nodeTypes.Contains(x.NotationElement.Name))
                .SelectMany(x => x.PropertyTemplates.Select(t => new { NodeType = x.NotationElement.Name, TemplateId = t.Id }))
                .ToListAsync(ct);

            // Catalogue refresh reads the main field of each template's data set.
            var templateIds = bindings.Select(x => x.TemplateId).Distinct().ToArray();
            var templates = await _db.PropertyTemplates.AsNoTracking()
                .Include(x => x.DataSetPropertyTemplate).ThenInclude(x => x!.DataSet).ThenInclude(x => x.Fields)
                .Where(x => templateIds.Contains(x.Id))
                .ToListAsync(ct);

            var types = await _propertyTypeService.GetAll(ct);

            var orgStructType = types.FirstOrDefault(type => type.EditorType == "tree");
            // A catalogue type must match both the category alias and the button editor type.
            var catalogTypeIds = types
                .Where(type => type is { CategoryAlias: "Справочники", EditorType: "dxButton" })
                .Select(type => type.Id)
                .ToHashSet();

            foreach (var batch in dynamicBatches)
            {
                // Restricting template ids to this batch's node types is what keeps templates of
                // one node type from refreshing properties of another.
                var scopedIds = bindings
                    .Where(binding => batch.NodeTypes.Contains(binding.NodeType))
                    .Select(binding => binding.TemplateId)
                    .ToHashSet();
                var scopedTemplates = templates
                    .Where(template => scopedIds.Contains(template.Id))
                    .ToList();

                var catalogTemplates = scopedTemplates.Where(template => catalogTypeIds.Contains(template.TypeId)).ToList();
                // Only properties that already hold catalogue rows are sent; the result is looked
                // up by PropertyId below.
                var catalogValues = await _dataSetQueryFacade.GetCatalogPropertiesAsync(
                    batch.Properties
                        .Where(p => p.CatalogRowValues is { Count: > 0 })
                        .Select(p => new CatalogPropertyWithPropertyMetaData
                        {
                            PropertyTemplateId = p.PropertyTemplateId,
                            PropertyId = p.PropertyId,
                            CatalogPropertyDtos = p.CatalogRowValues!
                        })
                        .ToList(),
                    catalogTemplates,
                    ct);
                var orgStructTemplateIds = scopedTemplates
                    .Where(template => template.TypeId == orgStructType?.Id)
                    .Select(template => template.Id)
                    .ToHashSet();
                // Properties sharing a PropertyId are collapsed and only the first one's values
                // are sent; the loop below then assigns the refreshed rows to every property with
                // that id. A null result becomes an empty dictionary.
                var orgStructValues = await _dataSetQueryFacade.RefreshOrgStructNamesAsync(
                    batch.Properties
                        .Where(p => p.OrgStructValues is { Count: > 0 } && orgStructTemplateIds.Contains(p.PropertyTemplateId))
                        .GroupBy(p => p.PropertyId)
                        .ToDictionary(g => g.Key, g => g.First().OrgStructValues!),
                    ct) ?? [];

                // A property absent from a result keeps its previous values.
                foreach (var property in batch.Properties)
                {
                    if (catalogValues.TryGetValue(property.PropertyId, out var catalogRows))
                        property.CatalogRowValues = catalogRows;

                    if (orgStructValues.TryGetValue(property.PropertyId, out var orgStructRows))
                        property.OrgStructValues = orgStructRows;
                }
            }
        }

        // File refresh covers all properties of active batches regardless of template bindings;
        // file ids are de-duplicated before the IN query.
        var fileIds = properties
            .Where(property => property.FileEntities is { Count: > 0 })
            .SelectMany(x => x.FileEntities)
            .Select(x => x.Id)
            .Distinct()
            .ToList();
        if (fileIds.Count == 0) return;

        var storageFiles = await _db.StorageFiles.AsNoTracking()
            .Where(f => fileIds.Contains(f.Id))
            .ToListAsync(ct);

        var actualFileData = storageFiles.ToDictionary(
            f => f.Id,
            f => new FileEntityViewModel
            {
                Id = f.Id,
                Name = f.Title,
                Extension = f.Extension,
                Alias = f.Alias
            });

        foreach (var property in properties)
        {
            if (property.FileEntities is not { Count: > 0 }) continue;

            // Files no longer in storage are removed and the rest are replaced by current
            // metadata, keeping order: attachments A, B, C with B deleted become fresh A and C.
            property.FileEntities = property.FileEntities
                .Where(f => actualFileData.ContainsKey(f.Id))
                .Select(f => actualFileData[f.Id])
                .ToList();
        }
    }
}
