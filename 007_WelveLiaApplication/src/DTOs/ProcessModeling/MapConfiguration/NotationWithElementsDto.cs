namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// DTO representing a notation with all its elements and connectors.
/// </summary>
public record NotationWithElementsDto(
    string Name,
    bool IsRulesActive,
    bool CanManageRule,
    IReadOnlyCollection<int> EnabledLevelIds,
    IReadOnlyCollection<NotationElementWithPropertiesDto> Elements,
    IReadOnlyCollection<NotationConnectorDto> Connectors);

/// <summary>
/// DTO representing a notation element with properties per level.
/// </summary>
public record NotationElementWithPropertiesDto(
    int Id,
    string Name,
    string DisplayName,
    bool CanHaveChildren,
    string Type,
    string SubType,
    StylesDTO Styles,
    bool IsDefaultStyles,
    int MinWidth,
    int MinHeight,
    IReadOnlyCollection<int> EnabledLevelIds,
    IReadOnlyCollection<LevelPropertiesDto> LevelProperties);

/// <summary>
/// DTO representing properties for a specific level.
/// </summary>
public record LevelPropertiesDto(
    int LevelId,
    IReadOnlyCollection<int> EnabledPropertyTemplateIds);
