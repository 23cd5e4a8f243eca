/*
 * Reads display-settings lookup data from the EF Core context and turns it into DTOs, tuples or
 * id-array dictionaries for the rest of the service. The data covers node templates, notations,
 * level settings, and the links from notation elements to their property and node templates and
 * from level settings to notations. Most loaders return the query task unawaited, so the caller
 * awaits it. The one async method collects the datasets behind property templates and asks the
 * access evaluation service for the user's roles on them.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Extensions;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using System.Linq;


namespace WelveLia.Services.MapConfiguration;

public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
{
    private async Task<Dictionary<string, AccessRole>> GetCatalogModifiersByPropertyTemplates(
        UserDto user,
        IReadOnlyCollection<PropertyTemplateInnerDto> allPropertyTemplates,
        Dictionary<string, AccessRole> propertyTemplateModifiers,
        CancellationToken cancellationToken)
    {
        // Either input being empty yields an empty dictionary without any access lookup.
        if (propertyTemplateModifiers.IsEmpty() || allPropertyTemplates.IsEmpty())
            return new Dictionary<string, AccessRole>();

        // Templates with no dataset link or a null DataSetId are dropped by OfType<Guid>, and
        // duplicates collapse: three templates over two datasets give two id strings.
        var datasetIds = allPropertyTemplates
            .Select(p => p.DataSetPropertyTemplate?.DataSetId)
            .OfType<Guid>()
            .Distinct()
            .Select(p => p.ToString())
            .ToArray();

        // When no template points at a dataset, the access service is not called at all.
        if (datasetIds.IsEmpty()) return new Dictionary<string, AccessRole>();

        var catalogModifiers = await
            _accessEvaluationService.GetOperationsOnResources(user, AccessRuleResourceType.DataSet, datasetIds,
                false, cancellationToken);

        // The access service's dictionary is returned unchanged.
        return catalogModifiers;
    }

    private Task<NodeTemplateInnerDto[]> GetNodeTemplates(
        CancellationToken cancellationToken,
        Expression<Func<NodeTemplate, bool>>? filter = null)
    {
        // The optional filter is added to the query before projection, so it runs against entity
        // columns rather than the DTO.
        var query = _dbContext.NodeTemplates.AsQueryable();

        if (filter != null)
            query = query.Where(filter);

        return query
            .Select(p => new NodeTemplateInnerDto(
                p.Id,
                p.NotationElementId,
                p.LevelId,
                p.IsChildNodesActivated,
                p.LayoutType))
            .ToArrayAsync(cancellationToken);
    }

    private Task<Dictionary<int, int[]>> GetNotationElementPropertyTemplateIds(CancellationToken cancellationToken)
    {
        // A notation element with no property templates maps to an empty array, not a missing key.
        return _dbContext.NotationElements
            .Select(p => new {p.Id, PropertyTemplateIds = p.PropertyTemplates.Select(n => n.Id).ToArray()})
            .ToDictionaryAsync(k => k.Id, v => v.PropertyTemplateIds, cancellationToken);
    }

    private Task<Dictionary<int, int[]>> GetNotationElementNodeTemplateIds(CancellationToken cancellationToken)
    {
        return _dbContext.NotationElements
            .Select(p => new {p.Id, NodeTemplateIds = p.NodeTemplates.Select(n => n.Id).ToArray()})
            .ToDictionaryAsync(k => k.Id, v => v.NodeTemplateIds, cancellationToken);
    }

    private Task<NotationInnerDto[]> GetAllNotations(CancellationToken cancellationToken)
    {
        return _dbContext.Notations
            .Select(p => new NotationInnerDto(p.Id, p.Name, p.IsActive, p.IsRulesActive))
            .ToArrayAsync(cancellationToken);
    }

    private Task<Dictionary<int, (int LevelNumber, string? Name)>> GetLevelSettings(CancellationToken cancellationToken)
    {
        // Maps each level setting id to its level number and optional name.
        return _dbContext.LevelSettings
            .Select(p => new {p.Id, p.LevelNumber, p.Name})
            .ToDictionaryAsync(k => k.Id, v => (v.LevelNumber, v.Name), cancellationToken);
    }

    private Task<Dictionary<int, int[]>> GetLevelSettingsNotationIds(
        CancellationToken cancellationToken,
        Expression<Func<LevelSetting, bool>>? filter = null)
    {
        // As with node templates, the filter narrows level settings before their notation ids are
        // projected.
        var query = _dbContext.LevelSettings.AsQueryable();

        if (filter != null)
            query = query.Where(filter);

        return query
            .Select(p => new {p.Id, NotationIds = p.Notations.Select(nn => nn.Id).ToArray()})
            .ToDictionaryAsync(k => k.Id, v => v.NotationIds, cancellationToken);
    }
}
