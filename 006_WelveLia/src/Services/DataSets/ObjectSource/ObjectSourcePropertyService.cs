using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.DataSets.ObjectSource;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.DataSets.ObjectSource;

/// <summary>
/// Loads editable property templates for a selection of notation elements
/// and pairs each one with the compatible data-set columns.
///
/// Templates are collected from the elements' node templates on enabled
/// levels (<see cref="IObjectSourceAvailability"/>) and from the elements
/// themselves, then narrowed to those the user may access
/// (<see cref="IPropertyTemplateAccessResolver"/>).
/// </summary>
public class ObjectSourcePropertyService : IObjectSourcePropertyService, IScopedService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly IPropertyTemplateAccessResolver _propertyTemplateAccessResolver;
    private readonly IObjectSourceAvailability _availability;

    public ObjectSourcePropertyService(
        PSDatabaseContext dbContext,
        IPropertyTemplateAccessResolver propertyTemplateAccessResolver,
        IObjectSourceAvailability availability)
    {
        _dbContext = dbContext;
        _propertyTemplateAccessResolver = propertyTemplateAccessResolver;
        _availability = availability;
    }

    /// <summary>
    /// Returns the properties with supported ones first, then ordered by name. The result is empty
    /// when there are no elements, no visible templates, or none the user may access.
    /// </summary>
    public async Task<IReadOnlyList<ObjectSourcePropertyDto>> GetPropertiesAsync(
        DataSetObjectSource source,
        UserDto user,
        IReadOnlyCollection<int>? notationElementIds = null,
        CancellationToken cancellationToken = default)
    {
        // An explicit list replaces the source's elements even when it is empty. Duplicates are
        // dropped so each id is queried once.
        var elementIds = (notationElementIds ?? source.NotationElements
                .Select(pair => pair.NotationElementId))
            .Distinct()
            .ToList();

        if (elementIds.Count == 0)
        {
            return Array.Empty<ObjectSourcePropertyDto>();
        }

        var templateIds = await CollectPropertyTemplateIdsAsync(elementIds, cancellationToken);

        if (templateIds.Count == 0)
        {
            return Array.Empty<ObjectSourcePropertyDto>();
        }

        var allowedTemplateIds =
            await _propertyTemplateAccessResolver.ResolveAllowedAsync(templateIds, user, cancellationToken);

        // The resolver may narrow the set to nothing. The table columns are only loaded once
        // something remains.
        if (allowedTemplateIds.Count == 0)
        {
            return Array.Empty<ObjectSourcePropertyDto>();
        }

        var templates = await LoadTemplatesWithTypeAsync(allowedTemplateIds, cancellationToken);
        var columns = await LoadColumnsAsync(source.DataSetId, cancellationToken);
        // ToDictionary throws on a repeated PropertyTemplateId, so a source may hold at most one
        // mapping per template.
        var mappingByTemplateId = source.PropertyMappings
            .ToDictionary(mapping => mapping.PropertyTemplateId);

        return templates
            .Select(template => BuildProperty(template, columns, mappingByTemplateId))
            // Importable first, the usual choices; then readable, disabled;
            // alphabetically inside each group
            .OrderBy(property => property.IsSupported ? 0 : 1)
            .ThenBy(property => property.PropertyName)
            .ToList();
    }

    /// <summary>
    /// The visible property templates of the elements' node templates whose
    /// level is enabled for the element, together with the visible templates
    /// linked to the elements directly.
    /// </summary>
    private async Task<List<int>> CollectPropertyTemplateIdsAsync(
        IReadOnlyCollection<int> elementIds,
        CancellationToken cancellationToken)
    {
        var enabledLevelIdsByElementId =
            await _availability.GetEnabledLevelIdsByElementIdAsync(elementIds, cancellationToken);

        // Node templates without a level or element cannot be checked against enabled levels, so
        // they are skipped.
        var nodeTemplates = await _dbContext.NodeTemplates.AsNoTracking()
            .Where(nodeTemplate =>
                nodeTemplate.LevelId != null &&
                nodeTemplate.NotationElementId != null &&
                elementIds.Contains(nodeTemplate.NotationElementId.Value))
            .Select(nodeTemplate => new
            {
                ElementId = nodeTemplate.NotationElementId!.Value,
                LevelId = nodeTemplate.LevelId!.Value,
                TemplateIds = nodeTemplate.PropertyTemplates
                    .Where(template => template.Visible)
                    .Select(template => template.Id)
                    .ToList()
            })
            .ToListAsync(cancellationToken);

        // An element absent from the enabled-level map contributes no node template properties,
        // whatever its levels are.
        var enabledTemplateIds = nodeTemplates
            .Where(nodeTemplate => enabledLevelIdsByElementId.TryGetValue(nodeTemplate.ElementId, out var enabledLevelIds)
                && enabledLevelIds.Contains(nodeTemplate.LevelId))
            .SelectMany(nodeTemplate => nodeTemplate.TemplateIds)
            .Distinct()
            .ToList();

        // Templates linked to the notation elements themselves, whatever the level
        var stringTypeTemplateIds = await _dbContext.NotationElements.AsNoTracking()
            .Where(element => elementIds.Contains(element.Id))
            .SelectMany(element => element.PropertyTemplates)
            .Where(template => template.Visible)
            .Select(template => template.Id)
            .Distinct()
            .ToListAsync(cancellationToken);

        // Union drops ids reached both through a node template and through the element directly.
        return enabledTemplateIds.Union(stringTypeTemplateIds).ToList();
    }

    /// <summary>
    /// Loads the templates with the name of their type
    /// (used to pick compatible columns and to label the properties).
    /// </summary>
    private Task<List<PropertyTemplateRow>> LoadTemplatesWithTypeAsync(
        IReadOnlyCollection<int> templateIds, CancellationToken cancellationToken)
    {
        // This is an inner join, so a template whose TypeId has no base type is left out of the
        // result entirely.
        return _dbContext.PropertyTemplates.AsNoTracking()
            .Where(template => templateIds.Contains(template.Id))
            .Join(_dbContext.BaseTypes,
                template => template.TypeId,
                baseType => baseType.PropertyTypeId,
                (template, baseType) => new PropertyTemplateRow(
                    template.Id,
                    template.DisplayName,
                    template.Name,
                    baseType.Name))
            .ToListAsync(cancellationToken);
    }

    private Task<List<ObjectSourceColumnDto>> LoadColumnsAsync(
        Guid dataSetId, CancellationToken cancellationToken)
    {
        // The main field is never offered. An empty or null alias falls back to the field name.
        return _dbContext.DataSetFields.AsNoTracking()
            .Where(field => field.DataSetId == dataSetId && !field.IsMain)
            .Select(field => new ObjectSourceColumnDto(
                field.Id,
                string.IsNullOrEmpty(field.Alias) ? field.Name : field.Alias,
                field.DataType))
            .ToListAsync(cancellationToken);
    }

    /// <summary>Fields selectable for a property type, none for an unusable one.</summary>
    private static ObjectSourcePropertyDto BuildProperty(
        PropertyTemplateRow template,
        IReadOnlyCollection<ObjectSourceColumnDto> columns,
        IReadOnlyDictionary<int, DataSetObjectSourcePropertyMapping> mappingByTemplateId)
    {
        // Unsupported types get no columns and cannot be enabled, but they are still listed so
        // they can be read.
        var supported = ObjectSourcePropertyTypeMatrix.IsPropertyTypeSupported(template.TypeName);

        var selectableColumns = supported
            ? columns
                .Where(column => ObjectSourcePropertyTypeMatrix.IsCompatible(template.TypeName, column.DataType))
                .OrderBy(column => column.Name)
                .ToList()
            : new List<ObjectSourceColumnDto>();

        mappingByTemplateId.TryGetValue(template.Id, out var mapping);
        var selectedFieldId = mapping?.DataSetFieldId;

        // A stored field no longer selectable (type changed, field deleted or
        // a table now) is dropped rather than shown as a ghost that would be
        // re-saved next round - the property then reads as needing a field
        var fieldMissing = mapping != null && (selectedFieldId == null
            ? mapping.IsEnabled
            : !selectableColumns.Any(column => column.Id == selectedFieldId));

        // IsEnabled defaults to true when no mapping is stored, and an unsupported type is never
        // enabled. A missing field clears the selection: a mapping to field 7 while only fields 3
        // and 5 are compatible gives a null field with the missing flag set.
        return new ObjectSourcePropertyDto(
            template.Id,
            string.IsNullOrEmpty(template.DisplayName) ? template.Name : template.DisplayName,
            template.TypeName,
            supported,
            supported && (mapping?.IsEnabled ?? true),
            fieldMissing ? null : selectedFieldId,
            fieldMissing,
            selectableColumns);
    }

    private sealed record PropertyTemplateRow(
        int Id,
        string DisplayName,
        string Name,
        string TypeName);
}
