/*
 * Three domain events record property changes on a node: adding a property, removing one, and
 * updating its value. Each is a positional record whose element id is the node and whose
 * sub-element key is the property id, so a property is addressed within its node.
 */
using System.Text.Json.Serialization;
using WelveLia.Domain.Common.Attributes;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;

namespace WelveLia.Domain.ProcessModeling.Events.Nodes;

/// <summary>
/// Carries the property's whole value payload, including its catalog rows, org-structure values and
/// file entities.
/// </summary>
[DomainEventType("PropertyAddedToNode")]
public record PropertyAddedToNode(
    Guid NodeId,
    Guid PropertyId,
    int PropertyTemplateId,
    string Value,
    string AdditionalValue,
    List<CatalogPropertyDto> CatalogRowValues,
    List<OrgStructurePropertyDto> OrgStructValues,
    List<FileEntityViewModel> FileEntities) : DomainEvent,
    ISubElementEvent
{
    Guid IElementEvent.ElementId => NodeId;
    /// <summary>
    /// The Guid is boxed to object to match the interface's key type.
    /// </summary>
    object ISubElementEvent.SubElementKey => PropertyId;
}

[DomainEventType("PropertyRemovedFromNode")]
public record PropertyRemovedFromNode(
    Guid NodeId,
    Guid PropertyId) : DomainEvent,
    ISubElementEvent
{
    Guid IElementEvent.ElementId => NodeId;
    object ISubElementEvent.SubElementKey => PropertyId;
}

[DomainEventType("PropertyValueUpdated")]
public record PropertyValueUpdatedOnNode(
    Guid NodeId,
    Guid PropertyId,
    string NewValue,
    string AdditionalValue,
    List<CatalogPropertyDto> CatalogRowValues,
    List<OrgStructurePropertyDto> OrgStructValues,
    List<FileEntityViewModel> FileEntities) : DomainEvent,
    ISubElementEvent
{
    Guid IElementEvent.ElementId => NodeId;
    object ISubElementEvent.SubElementKey => PropertyId;
}
