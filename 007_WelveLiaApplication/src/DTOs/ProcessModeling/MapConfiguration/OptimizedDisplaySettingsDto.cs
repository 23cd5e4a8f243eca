using WelveLia.DTOs.Core.Resources;
using WelveLia.Application.DTOs.ProcessModeling.Properties;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Optimized display settings DTO with dictionaries for O(1) lookups
/// </summary>
public sealed record OptimizedDisplaySettingsDto
{
    /// <summary>
    /// Dictionary of notation elements: Dictionary<NotationId, Dictionary<ElementName, NotationElementDTO>>
    /// </summary>
    public required Dictionary<int, Dictionary<string, NotationElementDTO>> NotationElements { get; init; }

    /// <summary>
    /// Reverse lookup: Dictionary<NotationElementId, ElementName>
    /// </summary>
    public required Dictionary<int, string> NotationElementIdToType { get; init; }

    /// <summary>
    /// Dictionary of node templates by name: Dictionary<TemplateName, NodeTemplateDTO>
    /// </summary>
    public required Dictionary<string, NodeTemplateDTO> NodeTemplates { get; init; }

    /// <summary>
    /// Dictionary of node templates by Id for fast lookups: Dictionary<TemplateId, NodeTemplateDTO>
    /// </summary>
    public required Dictionary<int, NodeTemplateDTO> NodeTemplatesById { get; init; }

    /// <summary>
    /// Dictionary of levels by Id: Dictionary<LevelId, LevelDTO>
    /// </summary>
    public required Dictionary<int, LevelDTO> Levels { get; init; }

    /// <summary>
    /// Dictionary of level Id to level number: Dictionary<LevelId, LevelNumber>
    /// </summary>
    public required Dictionary<int, int> LevelIdToNumber { get; init; }

    /// <summary>
    /// Dictionary of properties: Dictionary<PropertyId, PropertyTemplateFullDto>
    /// </summary>
    public required Dictionary<int, PropertyTemplateFullDto> Properties { get; init; }
    
    /// <summary>
    /// List of property template groups.
    /// </summary>
    public required IReadOnlyCollection<PropertyTemplateGroupGetDto> PropertyTemplateGroups { get; init; }

    /// <summary>
    /// Dictionary of notations by Id: Dictionary<NotationId, NotationDTO>
    /// </summary>
    public required Dictionary<int, NotationDTO> Notations { get; init; }
    
    /// <summary>
    /// Dictionary of notation element markers: Dictionary&lt;int, NotationElementMarkerDTO&gt;.
    /// Like the other members it is required, so every object initializer must set it. init only
    /// fixes the reference, so the dictionary can still be changed after construction. Record
    /// equality compares these dictionary references, not their contents, so two instances built
    /// from the same data are unequal unless they share the same dictionaries. A missing key makes
    /// the indexer throw, so use TryGetValue.
    /// </summary>
    public required Dictionary<int, NotationElementMarkerDTO> Markers { get; init; }
    
    /// <summary>
    /// Dictionary of connectors grouped by notation Id: Dictionary<NotationId, List<NotationConnectorDto>>
    /// </summary>
    public required Dictionary<int, List<NotationConnectorDto>> ConnectorsByNotation { get; init; }

}
