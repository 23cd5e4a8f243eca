/*
 * Turns stored property states of map nodes and connectors into display strings for the canvas and
 * for export. GetExportPropertyValuesAsync first looks up the branch's published version. If there
 * is one, it reads the published values of every given node and connector. Otherwise it combines
 * node values from CollectNodeDisplayValuesAsync with the connectors' materialized rows. Node
 * values come from the inheritance resolver's batch, then an object-source pass, with materialized
 * rows as a fallback for nodes the batch left out. Every path reduces a property to strings
 * through GetCanvasDisplayValuesCore.
 */
using System.Collections;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using MapNodeDto = WelveLia.Application.DTOs.ProcessModeling.Map.MapNodeDto;
using MapConnectorDto = WelveLia.Application.DTOs.ProcessModeling.Map.MapConnectorDto;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.Services.ProcessModeling.Map.Inheritance;
using WelveLia.ViewModels.Map;
namespace WelveLia.Services.ProcessModeling.Map;

public partial class PropertyMaterializerService : IPropertyMaterializerService
{
    #region Private Members
    /// <summary>
    /// Produces one NodeDisplayValues per node property that yields at least one display string.
    /// Inherited values carry the resolver's IsInherited flag, and fallback values are always
    /// marked not inherited.
    /// </summary>
    private async Task<List<NodeDisplayValues>> CollectNodeDisplayValuesAsync(
            Guid mapId,
            Guid branchId,
            IReadOnlyList<MapNodeDto> allNodes,
            IReadOnlyList<MapConnectorDto> allConnectors,
            CancellationToken ct)
    {
        // The same id set filters the materialized-row query and is handed to the resolver and the
        // object-source pass, so all three work on the same nodes.
        var allNodeIds = allNodes.Select(n => n.Id).ToHashSet();

        // Already-materialized AnalyticEffectivePropertyValue rows.
        var propertyValues = await _db.AnalyticEffectivePropertyValues
            .AsNoTracking()
            .Where(v =>
                v.MapId == mapId
                && v.BranchId == branchId
                && allNodeIds.Contains(v.ElementId)
                && v.ElementType == PropertyElementType.Node)
            .ToDictionaryAsync(
                v => v.ElementId,
                v => v.Properties.OfType<NodePropertyState>().ToList(),
                ct);

        // Only distinct node types are sent, so each type's templates are loaded once.
        var nodeTypes = allNodes.Select(n => n.Type).Distinct().ToList();
        var allTemplates = await LoadAllPropertyTemplatesAsync(nodeTypes, ct);

        // With no templates for any node type the method returns empty before resolving, so
        // materialized rows are not used as a fallback either.
        if (allTemplates.Count == 0) return new List<NodeDisplayValues>();

        // The resolver result is keyed by node id. The object-source pass runs on it afterwards,
        // and its returned dictionary replaces the resolver's.
        var batchInherited = await _inheritanceResolver.ResolveBatchForCalloutsAsync(
            allNodes, allConnectors, mapId, branchId, allNodeIds, allTemplates, ct);
        batchInherited = await ApplyObjectSourceBatchAsync(
            mapId, branchId, allNodeIds, batchInherited, ct);

        var result = new List<NodeDisplayValues>();

        foreach (var (nodeId, properties) in batchInherited)
        {
            foreach (var prop in properties)
            {
                var displayValues = GetCanvasDisplayValuesCore(
                    prop.Value, prop.CatalogRowValues, prop.OrgStructValues, prop.FileEntities);

                // Properties that reduce to no strings are dropped, so an empty value never yields
                // an entry.
                if (displayValues.Count > 0)
                    result.Add(new NodeDisplayValues(nodeId, prop.PropertyTemplateId, displayValues, prop.IsInherited, prop.FileEntities));
            }
        }

        // Fallback: include materialized node properties that the inheritance
        // resolver didn't put in batchInherited.
        foreach (var node in allNodes)
        {
            // A node present in the batch is skipped whole, even if its batch list lacks some of
            // its materialized properties.
            if (batchInherited.ContainsKey(node.Id)) continue;
            if (!propertyValues.TryGetValue(node.Id, out var props)) continue;

            foreach (var prop in props)
            {
                // Empty properties, as judged by NodeTypeHelper, are skipped before the value
                // sources are inspected.
                if (NodeTypeHelper.IsPropertyEmpty(prop)) continue;

                var displayValues = GetCanvasDisplayValuesCore(
                    prop.Value, prop.CatalogRowValues, prop.OrgStructValues, prop.FileEntities);

                if (displayValues.Count > 0)
                    result.Add(new NodeDisplayValues(node.Id, prop.PropertyTemplateId, displayValues, false, prop.FileEntities));
            }
        }

        return result;
    }

    /// <summary>
    /// Returns flat export rows of element id, template id and display strings, built from
    /// published data when the branch has a published version and from working data otherwise.
    /// </summary>
    public async Task<List<ExportPropertyValueDto>> GetExportPropertyValuesAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyList<MapNodeDto> allNodes,
        IReadOnlyList<MapConnectorDto> allConnectors,
        CancellationToken ct = default)
    {
        // The projection gives null both when the branch has no published version and when no
        // branch matches, and either case falls through to the unpublished path.
        var publishedVersion = await _db.Branches
            .AsNoTracking()
            .Where(branch => branch.Id == branchId)
            .Select(branch => branch.PublishedVersion != null ? (int?)branch.PublishedVersion.PublishedVersionNumber : null)
            .FirstOrDefaultAsync(ct);

        if (publishedVersion is int version)
        {
            // Node and connector ids go into one set because published rows are filtered by
            // element id alone, without an element type.
            var elementIds = allNodes.Select(node => node.Id)
                .Concat(allConnectors.Select(connector => connector.Id))
                .ToHashSet();

            // Published rows are matched by map and version number, not by branch id.
            var publishedValues = await _db.ProductPropertyValues
                .AsNoTracking()
                .Where(value =>
                    value.MapId == mapId
                    && value.PublishedVersionNumber == version
                    && elementIds.Contains(value.ElementId))
                .ToListAsync(ct);

            return BuildExportValues(publishedValues.Select(value => (value.ElementId, value.Properties)));
        }

        // In the unpublished path node values carry inheritance, while connector values below come
        // straight from materialized rows.
        var nodeDisplayValues = await CollectNodeDisplayValuesAsync(mapId, branchId, allNodes, allConnectors, ct);
        var result = nodeDisplayValues
            .Select(item => new ExportPropertyValueDto(item.ElementId, item.PropertyTemplateId, item.Values))
            .ToList();

        var connectorIds = allConnectors.Select(connector => connector.Id).ToHashSet();
        // The connector query is skipped when there are no connectors.
        if (connectorIds.Count > 0)
        {
            var connectorValues = await _db.AnalyticEffectivePropertyValues
                .AsNoTracking()
                .Where(value =>
                    value.MapId == mapId
                    && value.BranchId == branchId
                    && value.ElementType == PropertyElementType.Connector
                    && connectorIds.Contains(value.ElementId))
                .ToListAsync(ct);

            result.AddRange(BuildExportValues(connectorValues.Select(value => (value.ElementId, value.Properties))));
        }

        return result;
    }

    /// <summary>
    /// Flattens rows into export entries, skipping rows whose property list is null.
    /// </summary>
    private static List<ExportPropertyValueDto> BuildExportValues(
        IEnumerable<(Guid ElementId, List<PropertyStateBase> Properties)> rows)
    {
        var result = new List<ExportPropertyValueDto>();

        foreach (var (elementId, properties) in rows)
        {
            if (properties == null) continue;

            foreach (var prop in properties)
            {
                // Node states go through the full source selection. Other states export only their
                // raw Value, as one string or nothing.
                var displayValues = prop is NodePropertyState nodeProp
                    ? GetCanvasDisplayValuesCore(nodeProp.Value, nodeProp.CatalogRowValues, nodeProp.OrgStructValues, nodeProp.FileEntities)
                    : !string.IsNullOrEmpty(prop.Value)
                        ? new List<string> { prop.Value }
                        : new List<string>();

                if (displayValues.Count > 0)
                    result.Add(new ExportPropertyValueDto(elementId, prop.PropertyTemplateId, displayValues));
            }
        }

        return result;
    }

    /// <summary>
    /// Retrieves properties for a connector.
    /// </summary>
    /// <param name="mapId">The map identifier.</param>
    /// <param name="connectorId">The connector identifier.</param>
    /// <param name="branchId">The branch identifier.</param>
    /// <param name="publishedVersionNumber">Published version to read from.</param>
    /// <returns>List of connector properties.</returns>
    public async Task<List<ConnectorPropertyState>> GetConnectorPropertiesAsync(
        Guid mapId,
        Guid connectorId,
        Guid branchId,
        int? publishedVersionNumber = null,
        CancellationToken ct = default)
    {
        // Delegates to the shared element reader with the element type fixed to Connector.
        var result = await GetElementPropertiesCoreAsync<ConnectorPropertyState>(
            mapId, connectorId, branchId,
            PropertyElementType.Connector,
            null, publishedVersionNumber, ct);

        return result;
    }

    /// <summary>
    /// Picks exactly one source in priority order: catalog rows, then org-structure entries, then
    /// files, then the raw value. The first non-empty list wins even if filtering leaves nothing.
    /// For example, catalog rows whose MainFieldValue is null all give an empty result, and the raw
    /// value is never consulted.
    /// </summary>
    private static List<string> GetCanvasDisplayValuesCore(
        string? value,
        List<WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs.CatalogPropertyDto>? catalogRowValues,
        List<WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure.OrgStructurePropertyDto>? orgStructValues,
        List<WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity.FileEntityViewModel>? fileEntities)
    {
        if (catalogRowValues != null && catalogRowValues.Count > 0)
        {
            // Each row's main field value is turned to text with ToString, and rows without one,
            // or whose text is empty, are dropped.
            return catalogRowValues
                .Where(row => row?.MainFieldValue?.Value != null)
                .Select(row => row!.MainFieldValue!.Value!.ToString()!)
                .Where(text => !string.IsNullOrEmpty(text))
                .ToList();
        }

        if (orgStructValues != null && orgStructValues.Count > 0)
        {
            return orgStructValues
                .Where(orgStruct => !string.IsNullOrEmpty(orgStruct.MainValue))
                .Select(orgStruct => orgStruct.MainValue!)
                .ToList();
        }

        if (fileEntities != null && fileEntities.Count > 0)
        {
            // Files without a name are dropped, and the rest are formatted by
            // FormatFileDisplayName.
            return fileEntities
                .Where(file => !string.IsNullOrEmpty(file.Name))
                .Select(FormatFileDisplayName)
                .ToList();
        }

        if (!string.IsNullOrEmpty(value))
        {
            return new List<string> { value };
        }

        return new List<string>();
    }

    /// <summary>
    /// Joins a node property's strings with ", ", or gives null when there is nothing to show.
    /// </summary>
    private static string? GetCanvasDisplayValue(NodePropertyState prop) =>
        JoinDisplayValues(GetCanvasDisplayValuesCore(prop.Value, prop.CatalogRowValues, prop.OrgStructValues, prop.FileEntities));

    private static string? GetCanvasDisplayValue(PropertyWithInheritanceDto prop) =>
        JoinDisplayValues(GetCanvasDisplayValuesCore(prop.Value, prop.CatalogRowValues, prop.OrgStructValues, prop.FileEntities));

    /// <summary>
    /// Returning null rather than an empty string lets callers tell "no value" apart from a value.
    /// </summary>
    private static string? JoinDisplayValues(List<string> values) =>
        values.Count > 0 ? string.Join(", ", values) : null;

    /// <summary>
    /// An alias takes precedence over the file name, and otherwise the extension is added only when
    /// the name lacks it.
    /// </summary>
    private static string FormatFileDisplayName(
        WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity.FileEntityViewModel file)
    {
        if (!string.IsNullOrEmpty(file.Alias))
        {
            return file.Alias!;
        }

        if (string.IsNullOrEmpty(file.Extension))
        {
            return file.Name;
        }

        // Leading dots are trimmed, so ".pdf" and "pdf" behave alike.
        var extension = file.Extension.TrimStart('.');
        // Compares without regard to case: "report.pdf" with extension "PDF" stays "report.pdf",
        // while "report" with ".pdf" becomes "report.pdf".
        return file.Name.EndsWith("." + extension, StringComparison.OrdinalIgnoreCase)
            ? file.Name
            : $"{file.Name}.{extension}";
    }

    #endregion
}
