/*
 * Builds the property view for one map node by layering sources in order: a template scaffold for
 * the node's type, the stored property states, inherited values, then runtime object-source
 * values. The branch's tree type and the hot-layer flag are computed first because they steer how
 * the label, type and stored properties are read. The result is then narrowed to what the user may
 * read, by template and by the template's data set. Finally either a read-only or an editable view
 * model is built.
 */
using WelveLia.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.ProcessModeling.Map;

public partial class PropertyMaterializerService : IPropertyMaterializerService
{
    /// <summary>
    /// Throws NotFoundException when the map does not exist, but returns an empty model when only
    /// the node type is unknown. publishedVersionNumber is passed unchanged to the template lookup,
    /// the property read and the inheritance resolver.
    /// </summary>
    public async Task<NodePropertiesViewModel> MaterializeAsync(
        Guid mapId,
        Guid nodeId,
        Guid branchId,
        UserDto user,
        int? publishedVersionNumber = null,
        CancellationToken ct = default)
    {
        var treeType = await context.GetTreeTypeByBranchAsync(mapId, branchId, ct);

        // Computed once and passed to the label, type and property reads, so all three read from
        // the same source.
        var hasHotLayerEvents = await CheckHotLayerEventsAsync(mapId, branchId, treeType, ct);

        string? nodeName = await GetNodeLabelAsync(mapId, nodeId, branchId, hasHotLayerEvents, ct);

        string? nodeType = await GetNodeTypeAsync(mapId, nodeId, branchId, hasHotLayerEvents, ct);

        // Without a node type no templates can be chosen, so the model carries only the edit right
        // and the currency.
        if (string.IsNullOrEmpty(nodeType))
        {
            logger.LogWarning("Could not determine node type for Node {NodeId}, Map {MapId}", nodeId, mapId);

            var isAllowEdit = await IsAllowToEditNodePropertiesAsync(user, mapId, ct);

            return CreateEmptyPropertiesViewModel(isAllowEdit, await GetCurrencyAsync());
        }

        // Only Notation and Level are needed beyond the id; together with the tree type they pick
        // the template set.
        var map = await context.Maps
                .Select(p => new { p.Id, p.Notation, p.Level })
                .FirstOrDefaultAsync(p => p.Id == mapId, ct)
            ?? throw new NotFoundException("Map not found");

        // 1. Get the visual scaffold
        var propertyTemplates = await propertyTemplateService.GetPropertyTemplatesForNodeTypeAsync(
            map.Notation,
            nodeType,
            map.Level,
            treeType,
            mapId,
            publishedVersionNumber,
            ct);

        // The scaffold is built before stored states are merged, so properties with no stored data
        // still appear.
        var basePropertyStates = CreatePropertyScaffold(propertyTemplates, nodeId);

        // True only for the product (published) tree with a frozen draft. Together with the analytic tree, it
        // selects the read-only view below, which drops empty properties and reports no edit
        // right.
        var isElementDataAllowToEdit =
            treeType == TreeType.Product
            && await IsFrozenDraftAsync(mapId, branchId, ct);

        // 2. Overlay the honest database reality.
        var actualStates = await GetElementPropertiesCoreAsync<NodePropertyState>(
            mapId, nodeId, branchId, PropertyElementType.Node,
            null, publishedVersionNumber, ct,
            hasHotLayerEvents, isElementDataAllowToEdit);

        // A null result leaves the scaffold untouched, so the node shows template defaults.
        if (actualStates != null)
        {
            PropertyMaterializerService.MergePropertiesIntoScaffold(basePropertyStates, actualStates);
        }

        // 3. Resolve inheritance.
        var isMapAllowToEdit = await IsAllowToEditNodePropertiesAsync(user, mapId, ct);
        string? currency = await GetCurrencyAsync();

        List<PropertyWithInheritanceDto> dtos;
        // A resolution failure is logged with the node and map ids and then rethrown, so the
        // caller gets the exception rather than a partial model.
        try
        {
            dtos = await propertyInheritanceResolver.ResolveAsync(
                mapId,
                branchId,
                nodeId,
                basePropertyStates,
                propertyTemplates,
                ct,
                treeType,
                publishedVersionNumber);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to resolve inheritance for Node {NodeId}, Map {MapId}. Returning properties without inheritance.", nodeId, mapId);
            throw;
        }

        // 4. Decorate with Runtime ObjectSource values
        var resolutions = await objectResolver.GetAsync(mapId, branchId, new[] { nodeId }, ct);

        // Only this node is requested; when a resolution exists its values overlay the DTOs, and
        // its name replaces the label only when it is not null.
        if (resolutions.TryGetValue(nodeId, out var resolution))
        {
            dtos = ApplyObjectSourceValues(dtos, resolution);
            nodeName = resolution.Name ?? nodeName;
        }

        // 5. Batch-check access rules for the property templates and their data sets once.
        IReadOnlyCollection<int> availablePropertyTemplateIds = propertyTemplates.NotEmpty()
            ? await accessEvaluationService.FilterReadableResources<int>(
                user,
                AccessRuleResourceType.PropertyTemplate,
                [.. propertyTemplates.Select(p => p.PropertyTemplateId.ToString())],
                false,
                ct)
            : Array.Empty<int>();

        // Only templates bound to a data set get an entry, so a property whose template has no
        // entry passes on the template check alone.
        Dictionary<int, Guid> catalogIdTemplateIds = availablePropertyTemplateIds.NotEmpty()
            ? await context.PropertyTemplates
                .Where(p => p.DataSetPropertyTemplate != null && availablePropertyTemplateIds.Contains(p.Id))
                .Select(p => new { p.Id, p.DataSetPropertyTemplate!.DataSetId })
                .ToDictionaryAsync(p => p.Id, k => k.DataSetId, ct)
            : new Dictionary<int, Guid>();

        // Distinct keeps a data set shared by several templates from being checked more than once.
        IReadOnlyCollection<Guid> availableCatalogIds = catalogIdTemplateIds.NotEmpty()
            ? await accessEvaluationService.FilterReadableResources<Guid>(
                user,
                AccessRuleResourceType.DataSet,
                [.. catalogIdTemplateIds.Values.Select(p => p.ToString()).Distinct()],
                false,
                ct)
            : Array.Empty<Guid>();

        // Keep only properties whose template and data set the user may read.
        var visibleDtos = dtos
            .Where(dto => availablePropertyTemplateIds.Contains(dto.PropertyTemplateId))
            .Where(dto => !catalogIdTemplateIds.TryGetValue(dto.PropertyTemplateId, out var catalogId)
                || availableCatalogIds.Contains(catalogId));

        // 6. Build final view model
        return treeType == TreeType.Analytic || isElementDataAllowToEdit
            ? new NodePropertiesViewModel
            {
                Properties = [.. visibleDtos
                    .Where(dto => !IsPropertyDtoEmpty(dto))
                    .Select(dto =>
                    {
                        // In this view values are always shown, because properties with nothing to
                        // show were already filtered out.
                        return new NodePropertyStateViewModel(dto, hideValues: false);
                    })
                ],
                Number = null,
                Name = nodeName,
                Time = null,
                IsAllowToEdit = false,
                Currency = currency
            }
            : new NodePropertiesViewModel
            {
                Properties = [.. visibleDtos
                    .Select(dto =>
                    {
                        // All readable properties are kept here, even empty ones. Their values are
                        // hidden when the user has no edit right on the map, so such a user sees
                        // which properties exist but not what they hold.
                        return new NodePropertyStateViewModel(dto, hideValues: !(isMapAllowToEdit));
                    })
                ],
                Number = null,
                Name = nodeName,
                Time = null,
                IsAllowToEdit = isMapAllowToEdit,
                Currency = currency
            };
    }


}
