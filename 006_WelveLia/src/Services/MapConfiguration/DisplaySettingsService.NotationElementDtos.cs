/*
 * Builds the display-settings DTOs for notation elements, node templates and markers from
 * collections and id maps the caller has already loaded. GetNodeTemplateDtos yields a
 * node-template map keyed by template id, which GetNotationWithElementsDto can take to group
 * property ids by level for each visible element. GetNotationElementDtos builds a lookup of
 * element DTOs keyed by element id, and GetMarkersDtos gives each marker enum value a localized
 * name. Several input maps go from a level setting or property template id to an array of member
 * ids, so the methods invert them by scanning every entry.
 */
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Domain;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Helpers;
using WelveLia.Services.Interfaces;
using WelveLia.Shared;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Constants;
using NotationElements = WelveLia.Shared.Constants.NotationElements;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;

namespace WelveLia.Services.MapConfiguration;

public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
{
    #region DTOs

    private partial record PropertyTemplateInnerDto(
        int Id,
        string Name,
        int Order,
        bool IsDefault,
        bool IsRequired,
        string? Comment,
        string? Value,
        bool IsVisible,
        bool IsMulti,
        bool IsInheritance,
        Guid PropertyTemplateGroupId,
        string DisplayName,
        int TypeId,
        DataSetPropertyInnerDto? DataSetPropertyTemplate = null,
        OrgStructTemplateDto? OrgStructTemplate = null);

    #endregion

    #region DTO Conversion Methods

    /// <summary>
    /// Produces one notation with its visible elements, each carrying its stored style, whether
    /// that style matches the notation defaults, its minimal size, and its level assignments.
    /// </summary>
    private static NotationWithElementsDto GetNotationWithElementsDto(
        int notationId,
        string notationName,
        bool isRulesActive,
        bool canManageRule,
        IReadOnlyCollection<NotationElementInnerDto> notationElements,
        Dictionary<int, NodeTemplateDTO> nodeTemplateDtos,
        Dictionary<int, int[]> levelSettingNotationElementIds,
        Dictionary<int, int[]> levelSettingNotationIds,
        IReadOnlyCollection<NotationConnectorDto> connectors)
    {
        // The capacity is only an upper bound, because elements hidden in level settings are
        // skipped below.
        List<NotationElementWithPropertiesDto> notationElementsWithProperties = new(notationElements.Count);

        foreach (NotationElementInnerDto element in notationElements)
        {
            // A skipped element appears nowhere in the result, neither in the element list nor in
            // any level grouping.
            if (NotationElements.NotationElementVisibility.HIDDEN_IN_LEVEL_SETTINGS.Contains(element.Name))
            {
                continue;
            }

            // Inverts the level map: with {5: [1, 2], 7: [2]} and element 2 this gives [5, 7]. The
            // ids come in dictionary order and are not sorted here, unlike in
            // GetNotationElementDtos.
            int[] levelIds = [.. levelSettingNotationElementIds.Where(p => p.Value.Contains(element.Id)).Select(p => p.Key)];

            // Only node templates of this element that have a level are kept, grouped by level.
            // Each group's property ids are concatenated without removing duplicates, and a
            // template with null Properties throws here.
            LevelPropertiesDto[] levels = [.. nodeTemplateDtos.Values.Where(p => p.NotationElementId == element.Id && p.LevelId is not null).GroupBy(p => p.LevelId!.Value).Select(p =>
            {
                var levelId = p.Key;
                List<int> properties = [];
                properties.AddRange(p.SelectMany(x => x.Properties!));

                return new LevelPropertiesDto(levelId, properties);
            })];

            StylesDTO globalSettings = new(
                element.Style.Id,
                element.Style.Width,
                element.Style.Height,
                element.Style.TextColor,
                element.Style.FillColor,
                element.Style.BorderColor,
                element.Style.BorderType,
                element.Style.IsBorderDashed,
                element.Style.FontSize,
                element.Style.IsFontBold,
                element.Style.IsFontItalic,
                element.Style.IsFontUnderline,
                element.Style.IsFontStrikethrough);

            // Styles to manage in level settings
            var defaultStyles = DefaultStylesHelper.GetNotationElementStyles(element.Name, notationName);
            // The level styles come from the defaults for this element name and notation but reuse
            // the stored style's Id, so that a comparison with the stored style can differ only in
            // the visual values.
            StylesDTO levelStyles = new(
                globalSettings.Id,
                defaultStyles.Width,
                defaultStyles.Height,
                defaultStyles.TextColor,
                defaultStyles.FillColor,
                defaultStyles.BorderColor,
                defaultStyles.BorderType,
                defaultStyles.BorderDashed,
                defaultStyles.FontSize,
                defaultStyles.FontBold,
                defaultStyles.FontItalic,
                defaultStyles.FontUnderline,
                defaultStyles.FontStrikethrough);

            // Minimal size is looked up from the notation name and element name together, so the
            // same element name can have different minimums in different notations.
            var (minWidth, minHeight) = DefaultShapeSettings.GetMinimalSize(notationName, element.Name);

            // The flag after the stored style compares it with the default-based level styles
            // built above.
            notationElementsWithProperties.Add(new NotationElementWithPropertiesDto(
                element.Id,
                element.Name,
                element.DisplayName,
                element.CanHaveChildren,
                element.Type,
                element.SubType,
                globalSettings,
                globalSettings == levelStyles,
                minWidth,
                minHeight,
                levelIds,
                levels));
        }

        // Same inversion as for elements, applied to the notation id to find the level settings
        // that include this notation.
        int[] levelNotationIds = [.. levelSettingNotationIds.Where(p => p.Value.Contains(notationId)).Select(p => p.Key)];

        return new NotationWithElementsDto(
            notationName,
            isRulesActive,
            canManageRule,
            levelNotationIds,
            notationElementsWithProperties,
            connectors);
    }

    /// <summary>
    /// Builds every element without the visibility filter. It resolves each element's notation by
    /// id and collects sorted id arrays for its node templates, levels and property templates.
    /// </summary>
    private static Dictionary<int, NotationElementDTO> GetNotationElementDtos(
        IReadOnlyCollection<NotationElementInnerDto> notationElements,
        IReadOnlyCollection<NotationInnerDto> notations,
        Dictionary<int, int[]> notationElementNodeTemplateIds,
        Dictionary<int, int[]> levelSettingNotationElementIds,
        Dictionary<int, int[]> notationElementPropertyTemplateIds)
    {
        Dictionary<int, NotationElementDTO> notationElementDtos = new(notationElements.Count);

        foreach (NotationElementInnerDto element in notationElements)
        {
            // First throws if an element's NotationId has no match in notations, so the caller
            // must pass every referenced notation.
            var notation = notations.First(p => p.Id == element.NotationId);

            // An element with no node templates gets an empty array instead of null, so the DTO
            // always receives an array.
            if (!notationElementNodeTemplateIds.TryGetValue(element.Id, out var metaTemplateIds))
            {
                metaTemplateIds = [];
            }

            if (!notationElementPropertyTemplateIds.TryGetValue(element.Id, out var propertyTemplateIds))
            {
                propertyTemplateIds = [];
            }

            int[] levelIds = [.. levelSettingNotationElementIds.Where(p => p.Value.Contains(element.Id)).Select(p => p.Key)];

            StylesDTO styles = new(
                element.Style.Id,
                element.Style.Width,
                element.Style.Height,
                element.Style.TextColor,
                element.Style.FillColor,
                element.Style.BorderColor,
                element.Style.BorderType,
                element.Style.IsBorderDashed,
                element.Style.FontSize,
                element.Style.IsFontBold,
                element.Style.IsFontItalic,
                element.Style.IsFontUnderline,
                element.Style.IsFontStrikethrough);

            // Elements with no entry in the marker table get an empty array, and the same array is
            // passed for both marker arguments.
            NotationElementMarkerType[] markers = NotationElements.BpmnElements.ELEMENT_MARKERS.GetValueOrDefault(element.Name, []);

            var (minWidth, minHeight) = DefaultShapeSettings.GetMinimalSize(notation.Name, element.Name);

            // Add throws on a duplicate element id. All three id arrays are sorted ascending, and
            // the last argument is false only for names in RESET_NODE_TEXTS.
            notationElementDtos.Add(element.Id, new NotationElementDTO(
                element.Id,
                element.Name,
                element.DisplayName,
                element.IsActive,
                element.Type,
                element.SubType,
                element.NotationId,
                element.CanHaveChildren,
                NotationElements.NotationsElements.CanHaveInnerNodes.Contains(element.Name),
                NotationElements.NotationsElements.CanHaveBoundaryNodes.Contains(element.Name),
                NotationElements.BpmnElements.BoundaryNodes.ContainsKey(element.Name) || NotationElements.Uml.UmlComponentsElements.AllBoundaryElements.Contains(element.Name),
                NotationElements.NotationsElements.CanAttachReference.Contains(element.Name),
                [.. metaTemplateIds.Order()],
                [.. levelIds.Order()],
                [.. propertyTemplateIds.Order()],
                styles,
                markers,
                markers,
                minWidth,
                minHeight,
                !RESET_NODE_TEXTS.Contains(element.Name)));
        }

        return notationElementDtos;
    }

    /// <summary>
    /// Maps each node template to a DTO whose property ids are limited to those the modifier map
    /// grants the Reader flag.
    /// </summary>
    private static Dictionary<int, NodeTemplateDTO> GetNodeTemplateDtos(
        IReadOnlyCollection<NodeTemplateInnerDto> nodeTemplates,
        Dictionary<int, int[]> propertyTemplateNodeTemplateIds,
        Dictionary<string, AccessRole> propertyTemplateModifiers)
    {
        Dictionary<int, NodeTemplateDTO> nodeTemplateDtos = new(nodeTemplates.Count);

        foreach (NodeTemplateInnerDto nodeTemplate in nodeTemplates)
        {
            // Inverts the property-template map: with {3: [10], 9: [10, 11]} node template 10 gets
            // [3, 9].
            int[] propertyTemplateIds = [.. propertyTemplateNodeTemplateIds.Where(p => p.Value.Contains(nodeTemplate.Id)).Select(p => p.Key)];
            // The modifier map is keyed by string, so each id is converted with ToString before
            // lookup, and ids missing from it are dropped. With [3, 9] and modifiers {"9": Reader}
            // the result is [9], sorted ascending.
            int[] propertyTemplateIdsThatCanBeEdited =
            [
                .. propertyTemplateIds.Where(p =>
                    propertyTemplateModifiers.TryGetValue(p.ToString(), out var role) && role.HasFlag(AccessRole.Reader)).Order()
            ];

            // Add throws if two node templates share an id.
            nodeTemplateDtos.Add(nodeTemplate.Id, new NodeTemplateDTO(
                    nodeTemplate.Id,
                    nodeTemplate.NotationElementId,
                    nodeTemplate.LevelId,
                    propertyTemplateIdsThatCanBeEdited,
                    nodeTemplate.IsChildNodesActivated,
                    nodeTemplate.LayoutType));
        }

        return nodeTemplateDtos;
    }

    #endregion

    #region Markers

    /// <summary>
    /// Gives one entry per enum value, keyed by its integer value, with the display name looked up
    /// in the localizer by the enum member name. When no resource is found, the localizer returns
    /// that name unchanged.
    /// </summary>
    private Dictionary<int, NotationElementMarkerDTO> GetMarkersDtos()
    {
        return Enum.GetValues<NotationElementMarkerType>()
            .ToDictionary(
                markerType => (int)markerType,
                markerType => new NotationElementMarkerDTO(
                    (int)markerType,
                    _localizer[markerType.ToString()]));
    }

    #endregion
}
