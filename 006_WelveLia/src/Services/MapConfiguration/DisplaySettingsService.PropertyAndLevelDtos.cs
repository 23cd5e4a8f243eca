/*
 * Builds the property-template, level and notation DTOs for display settings from lookup maps that
 * are loaded beforehand. Two async helpers query the database context: one for the node-template
 * ids linked to each property template, one for each data set's main or primary-key fields. The
 * static builders then filter and project their inputs against those maps and against access-role
 * maps keyed by id strings. A missing lookup entry falls back to an empty array or zero, and id
 * arrays are sorted ascending before they go into a DTO.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Common.Converters;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.DTOs.Core.Resources;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.MapConfiguration;

public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
{
    /// <summary>
    /// Projects each property template to its id and the ids of its linked node templates, keyed by
    /// template id; a template with no node templates maps to an empty array.
    /// </summary>
    private Task<Dictionary<int, int[]>> GetPropertyTemplateNodeTemplateIds(CancellationToken cancellationToken)
    {
        return _dbContext.PropertyTemplates
            .Select(p => new
            {
                p.Id,
                NodeTemplateIds = p.NodeTemplates.Select(n => n.Id).ToArray()
            })
            .ToDictionaryAsync(k => k.Id, v => v.NodeTemplateIds, cancellationToken);
    }

    /// <summary>
    /// Loads only fields flagged main or primary key and groups them by owning data set id, so a
    /// data set with neither kind of field has no entry; GetAvailablePropertyTemplateFullDtos
    /// treats such a missing entry as an empty field list.
    /// </summary>
    private Task<Dictionary<Guid, DataSetFieldInnerDto[]>> GetDataSetPrimaryAndMainFields(CancellationToken cancellationToken)
    {
        return _dbContext.DataSetFields
            .Where(p => p.IsMain || p.IsPrimaryKey)
            .GroupBy(k => k.DataSetId, v => new DataSetFieldInnerDto(
                v.Id, v.Name, v.Alias, v.DataType, v.IsPrimaryKey))
            .ToDictionaryAsync(k => k.Key, v => v.ToArray(), cancellationToken);
    }

    private static Dictionary<int, PropertyTemplateFullDto> GetAvailablePropertyTemplateFullDtos(Dictionary<string, AccessRole> propertyTemplateModifiers,
        IReadOnlyCollection<PropertyTemplateInnerDto> propertyTemplates, Dictionary<int, int[]> propertyTemplateNodeTemplateIds,
        Dictionary<string, AccessRole> catalogModifiers, Dictionary<Guid, DataSetFieldInnerDto[]> dataSetPrimaryAndMainFields,
        IReadOnlyCollection<BaseType> baseTypes, bool canViewOrgStructure)
    {
        // Capacity comes from the modifier map, whose size need not match the number of templates
        // kept.
        Dictionary<int, PropertyTemplateFullDto> availablePropertyTemplates = new(propertyTemplateModifiers.Keys.Count);

        foreach (PropertyTemplateInnerDto propertyTemplate in propertyTemplates)
        {
            // A template is kept only if the modifier map, keyed by the id's string form, grants
            // the Reader flag; for example, template 7 is looked up under "7".
            if (propertyTemplateModifiers.TryGetValue(propertyTemplate.Id.ToString(), out AccessRole accessRole) &&
                accessRole.HasFlag(AccessRole.Reader))
            {
                // Templates tied to an org structure template are dropped when the caller cannot
                // view org structure.
                if (propertyTemplate.OrgStructTemplate is not null && !canViewOrgStructure)
                    continue;

                DataSetPropertyTemplateDto? dataSetPropertyTemplateDto = null;
                if (propertyTemplate.DataSetPropertyTemplate is not null)
                {
                    // The catalog modifier map is keyed by the data set Guid's string form, so the
                    // Guid is converted before the lookup.
                    string dataSetId = propertyTemplate.DataSetPropertyTemplate.DataSetId.ToString();

                    // This continue skips the whole property template, not just its data set part,
                    // when the data set is absent from the catalog map or lacks Reader access.
                    if (!catalogModifiers.TryGetValue(dataSetId, out AccessRole dataSetAccess) || !dataSetAccess.HasFlag(AccessRole.Reader))
                        continue;

                    // The field lookup uses the Guid itself, unlike the string-keyed access check
                    // above.
                    if (!dataSetPrimaryAndMainFields.TryGetValue(propertyTemplate.DataSetPropertyTemplate.DataSetId, out var dataSetFields))
                        dataSetFields = [];

                    PropertyTemplateDataSetFieldDto? additionalField = null;

                    if (propertyTemplate.DataSetPropertyTemplate.AdditionalField is not null)
                    {
                        // The field's data type is mapped to a base type id; the id is null when
                        // no base type matches.
                        additionalField = new PropertyTemplateDataSetFieldDto(
                            propertyTemplate.DataSetPropertyTemplate.AdditionalField.Id.ToString(),
                            propertyTemplate.DataSetPropertyTemplate.AdditionalField.Name,
                            propertyTemplate.DataSetPropertyTemplate.AdditionalField.Alias,
                            MapDataSetFieldType.MapDataSetFieldTypeToBaseType(propertyTemplate.DataSetPropertyTemplate.AdditionalField.DataType, baseTypes)?.Id,
                            propertyTemplate.DataSetPropertyTemplate.AdditionalField.IsPrimaryKey,
                            false
                        );
                    }

                    // The main and primary-key fields go through the same base-type mapping as the
                    // additional field, and the additional field is passed separately and may be
                    // null.
                    dataSetPropertyTemplateDto = new DataSetPropertyTemplateDto(
                            propertyTemplate.DataSetPropertyTemplate.Id,
                            propertyTemplate.DataSetPropertyTemplate.IsUnlimitedOutputValues,
                            propertyTemplate.DataSetPropertyTemplate.DataSetId,
                            dataSetFields.Select(p => new PropertyTemplateDataSetFieldDto(
                                p.Id.ToString(),
                                p.Name,
                                p.Alias,
                                MapDataSetFieldType.MapDataSetFieldTypeToBaseType(p.DataType, baseTypes)?.Id,
                                p.IsPrimaryKey,
                                false
                            )),
                            propertyTemplate.DataSetPropertyTemplate.ShowMainColumnTitle,
                            propertyTemplate.DataSetPropertyTemplate.ShowAdditionalColumnTitle,
                            additionalField
                        );
                }

                // A template absent from the node-template map gets an empty, not null, id list.
                if (!propertyTemplateNodeTemplateIds.TryGetValue(propertyTemplate.Id, out var nodeTemplateIds))
                    nodeTemplateIds = [];

                // Dictionary.Add throws if the same template id occurs twice in the input
                // collection. The modifier strings for the access role are joined with no
                // separator.
                availablePropertyTemplates.Add(propertyTemplate.Id,
                    new PropertyTemplateFullDto(
                        propertyTemplate.Id,
                        propertyTemplate.Name,
                        propertyTemplate.Order,
                        propertyTemplate.IsDefault,
                        propertyTemplate.IsRequired,
                        propertyTemplate.Comment,
                        propertyTemplate.Value,
                        propertyTemplate.IsVisible,
                        propertyTemplate.IsMulti,
                        propertyTemplate.IsInheritance,
                        propertyTemplate.PropertyTemplateGroupId,
                        propertyTemplate.DisplayName,
                        propertyTemplate.TypeId,
                        [],
                        new ResourceModifierDTO(string.Join(string.Empty, accessRole.ToStringModifiers()), null),
                        [.. nodeTemplateIds.Order()],
                        dataSetPropertyTemplateDto, propertyTemplate.OrgStructTemplate));
            }
        }

        return availablePropertyTemplates;
    }

    /// <summary>
    /// Produces one LevelDTO per level setting, keyed by level id, with no filtering; each of the
    /// three id lists is looked up by level id and sorted ascending.
    /// </summary>
    private static Dictionary<int, LevelDTO> GetLevelSettingDtos(Dictionary<int, (int Order, string Name)> levelSettings,
        Dictionary<int, int[]> levelSettingNotationIds,
        Dictionary<int, int[]> levelSettingNotationElementIds, Dictionary<int, int[]> levelSettingNodeTemplateIds)
    {
        Dictionary<int, LevelDTO> availableLevelSettings = new(levelSettings.Count);

        foreach (var levelSetting in levelSettings)
        {
            if (!levelSettingNotationIds.TryGetValue(levelSetting.Key, out var notationIds))
                notationIds = [];

            if (!levelSettingNotationElementIds.TryGetValue(levelSetting.Key, out var notationElementIds))
                notationElementIds = [];

            if (!levelSettingNodeTemplateIds.TryGetValue(levelSetting.Key, out var nodeTemplateIds))
                nodeTemplateIds = [];

            // Order and Name come from the tuple value of the level-setting map, and the three
            // sorted id lists sit between them.
            availableLevelSettings.Add(levelSetting.Key, new LevelDTO(
                levelSetting.Key,
                levelSetting.Value.Order,
                [.. notationIds.Order()],
                [.. notationElementIds.Order()],
                [.. nodeTemplateIds.Order()],
                levelSetting.Value.Name
            ));
        }

        return availableLevelSettings;
    }

    private static IReadOnlyCollection<LevelItemDto> GetLevelSettingItemDtos(Dictionary<int, (int Order, string Name)> levelSettings,
        Dictionary<int, int[]> levelSettingNotationIds)
    {
        List<LevelItemDto> availableLevelSettings = new(levelSettings.Count);

        // Items come out in ascending Order, and a level whose Order is 0 is skipped; for example,
        // orders {0, 2, 1} yield items for 1 and then 2. GetLevelSettingDtos keeps every level.
        foreach (var levelSetting in levelSettings.OrderBy(p => p.Value.Order))
        {
            if (levelSetting.Value.Order == 0)
                continue;

            if (!levelSettingNotationIds.TryGetValue(levelSetting.Key, out var notationIds))
                notationIds = [];

            availableLevelSettings.Add(new LevelItemDto(
                levelSetting.Key,
                levelSetting.Value.Order,
                [.. notationIds.Order()],
                levelSetting.Value.Name
            ));
        }

        return availableLevelSettings;
    }

    private static IReadOnlyCollection<NotationItemDto> GetNotationItemDtos(IReadOnlyCollection<string> availableNotationNames,
        IReadOnlyCollection<NotationInnerDto> allNotations, Dictionary<int, int> numberOfNotationElements, Dictionary<int, int> numberOfNotationConnectors,
        Dictionary<int, int[]> levelSettingNotationIds)
    {
        // Only notations whose name passes ContainsNotation against the available names are kept,
        // sorted by id so the output list has a stable order.
        NotationInnerDto[] notations = allNotations
            .Where(p => availableNotationNames.ContainsNotation(p.Name))
            .OrderBy(p => p.Id)
            .ToArray();

        List<NotationItemDto> availableNotations = new(notations.Length);

        foreach (var notation in notations)
        {
            // Missing counts default to 0, and the item carries the sum of elements and
            // connectors; for example, 5 elements and 2 connectors give 7.
            if (!numberOfNotationElements.TryGetValue(notation.Id, out var amountOfElements))
                amountOfElements = 0;

            if (!numberOfNotationConnectors.TryGetValue(notation.Id, out var amountOfConnectors))
                amountOfConnectors = 0;

            // Reverse lookup that scans every level's notation ids and collects, in ascending
            // order, the ids of levels that contain this notation.
            var levels = levelSettingNotationIds.Where(p => p.Value.Contains(notation.Id)).Select(p => p.Key).Order().ToArray();

            availableNotations.Add(new NotationItemDto(
                    notation.Id,
                    notation.Name,
                    levels,
                    amountOfElements + amountOfConnectors
                ));
        }

        return availableNotations;
    }

    private static Dictionary<int, NotationDTO> GetNotationDtos(IReadOnlyCollection<string> availableNotationNames,
        IReadOnlyCollection<NotationInnerDto> allNotations, IReadOnlyCollection<NotationElementInnerDto> allNotationElements, Dictionary<int, int[]> levelSettingNotationIds)
    {
        // Same name filter as GetNotationItemDtos but without sorting, since the result is keyed
        // by notation id.
        NotationInnerDto[] notations = allNotations.Where(p => availableNotationNames.ContainsNotation(p.Name)).ToArray();
        // Elements whose name is in the hidden list are removed once, before they are matched to
        // notations.
        NotationElementInnerDto[] elements = allNotationElements.Where(p => !NotationElementVisibility.HIDDEN_IN_ELEMENT_LISTS.Contains(p.Name)).ToArray();
        Dictionary<int, NotationDTO> availableNotations = new(notations.Length);

        foreach (var notation in notations)
        {
            // Rescans the filtered elements for each notation and takes this notation's element
            // ids in ascending order.
            var notationElements = elements.Where(p => p.NotationId == notation.Id).Select(p => p.Id).Order().ToArray();
            // Level ids are derived by the same reverse scan used in GetNotationItemDtos.
            var levels = levelSettingNotationIds.Where(p => p.Value.Contains(notation.Id)).Select(p => p.Key).Order().ToArray();

            availableNotations.Add(notation.Id, new NotationDTO(
                    notation.Id,
                    notation.Name,
                    notation.IsActive,
                    notation.IsRulesActive,
                    levels,
                    notationElements
                ));
        }

        return availableNotations;
    }
}
