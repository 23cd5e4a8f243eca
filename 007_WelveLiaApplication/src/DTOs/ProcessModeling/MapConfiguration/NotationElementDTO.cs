/*
 * Immutable positional record describing one notation element; its styles nest as a StylesDTO and
 * its markers use the shared NotationElementMarkerType.
 */
using WelveLia.Shared.Constants;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

/// <summary>
/// Only DefaultText is optional and defaults to true; every other argument must be supplied in
/// order.
/// </summary>
public record NotationElementDTO(
    int Id,
    string Name,
    string DisplayName,
    bool IsActive,
    string Type,
    string SubType,
    
    int? NotationId,
    
    bool CanHaveChildren,          
    bool canHaveInnerNodes,        
    bool CanHaveBoundaryNodes,     
    bool IsBoundary,              
    bool CanAttachReference,
    
    IEnumerable<int> NodeTemplates,
    IEnumerable<int> LevelSettings,
    IEnumerable<int> PropertyTemplates,
    
    StylesDTO Styles,
    
    NotationElementMarkerType[] AvailableMarkers,  
    NotationElementMarkerType[] DefaultMarkers,
    
    int MinWidth,
    int MinHeight,

    bool DefaultText = true);
