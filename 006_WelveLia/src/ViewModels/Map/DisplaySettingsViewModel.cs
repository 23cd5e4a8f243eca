using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.DTOs.ProcessModeling.Properties;

namespace WelveLia.ViewModels.Map;

/// <summary>
/// The whole editor configuration that the map editor loads at once.
/// </summary>
public class DisplaySettingsViewModel
{
    public EntitiesViewModel Entities { get; set; }
}

/// <summary>
/// Editor configuration entities, each keyed by its id.
/// </summary>
public class EntitiesViewModel
{
    public Dictionary<int, PropertyTemplateFullDto> Properties { get; set; }
    public Dictionary<int, LevelDTO> Levels { get; set; }
    public Dictionary<int, NotationDTO> Notations { get; set; }
    public Dictionary<int, NotationElementDTO> NotationElements { get; set; }
    public Dictionary<int, NodeTemplateDTO> NodeTemplates { get; set; }
    public Dictionary<int, NotationElementMarkerDTO> Markers { get; set; }
    public IReadOnlyCollection<PropertyTemplateGroupGetDto> PropertyTemplateGroups { get; set; }
    public IReadOnlyCollection<NotationConnectorDto> NotationConnectors { get; set; }
}
