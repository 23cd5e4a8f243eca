/*
 * Defines the abstract base record that every listed map command derives from, and registers each
 * derived record with System.Text.Json so a value typed as BaseMapCommand can be serialized and
 * deserialized polymorphically. The "commandType" property in the JSON picks the concrete record
 * to build. Each derived record adds its own payload. Through this base they also share undo and
 * redo flags, an action id, a client timestamp, a server timestamp and the minimum access role
 * needed to run them.
 */
using WelveLia.Application.Commands.Map.Calloout;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.NestedMap;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.Commands.Map.ObjectSource;
using WelveLia.Application.Commands.Map.ReferencedMap;
using WelveLia.Shared.Enums;
using System;
using System.Text.Json.Serialization;

namespace WelveLia.Application.Commands.Map
{
    // The discriminator strings are the wire format. They do not always match the type names, for
    // example "updateConnectorWaypoints" and "updatePropertyValueOnNode". Renaming one, or adding
    // a derived record without an attribute here, makes JSON carrying that value fail to
    // deserialize.
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "commandType")]
    [JsonDerivedType(typeof(AddNodeMapCommand), "addNode")]
    [JsonDerivedType(typeof(MoveNodeMapCommand), "moveNode")]
    [JsonDerivedType(typeof(RemoveNodeMapCommand), "removeNode")]
    [JsonDerivedType(typeof(ChangeNodeTypeMapCommand), "changeNodeType")]
    [JsonDerivedType(typeof(UpdateNodeStyleMapCommand), "updateNodeStyle")]
    [JsonDerivedType(typeof(UpdateNodeSizeMapCommand), "updateNodeSize")]
    [JsonDerivedType(typeof(UpdateNodeLabelMapCommand), "updateNodeLabel")]
    [JsonDerivedType(typeof(AddPropertyToNodeMapCommand), "addPropertyToNode")]
    [JsonDerivedType(typeof(UpdatePropertyValueToNodeMapCommand), "updatePropertyValueOnNode")]
    [JsonDerivedType(typeof(RemovePropertyFromNodeMapCommand), "removePropertyFromNode")]
    [JsonDerivedType(typeof(AddMarkerToNodeCommand), "addMarkerToNode")]
    [JsonDerivedType(typeof(RemoveMarkerFromNodeCommand), "removeMarkerFromNode")]

    [JsonDerivedType(typeof(AddConnectorMapCommand), "addConnector")]
    [JsonDerivedType(typeof(RemoveConnectorMapCommand), "removeConnector")]
    [JsonDerivedType(typeof(ChangeConnectorTypeMapCommand), "changeConnectorType")]
    [JsonDerivedType(typeof(UpdateConnectorStyleMapCommand), "updateConnectorStyle")]
    [JsonDerivedType(typeof(UpdateConnectorLabelMapCommand), "updateConnectorLabel")]
    [JsonDerivedType(typeof(AddMarkerToConnectorMapCommand), "addMarkerToConnector")]
    [JsonDerivedType(typeof(RemoveMarkerFromConnectorMapCommand), "removeMarkerFromConnector")]
    [JsonDerivedType(typeof(UpdateConnectorHandlesAndWaypointsMapCommand), "updateConnectorWaypoints")]
    [JsonDerivedType(typeof(UpdateConnectorLabelPositionMapCommand), "updateConnectorLabelPosition")]
    [JsonDerivedType(typeof(ReconnectConnectorMapCommand), "reconnectConnector")]
    [JsonDerivedType(typeof(AddPropertyToConnectorMapCommand), "addPropertyToConnector")]
    [JsonDerivedType(typeof(UpdatePropertyValueToConnectorMapCommand), "updatePropertyValueOnConnector")]
    [JsonDerivedType(typeof(RemovePropertyFromConnectorMapCommand), "removePropertyFromConnector")]

    [JsonDerivedType(typeof(AddCalloutMapCommand), "addCallout")]
    [JsonDerivedType(typeof(RemoveCalloutMapCommand), "removeCallout")]
    [JsonDerivedType(typeof(MoveCalloutMapCommand), "moveCallout")]
    [JsonDerivedType(typeof(UpdateCalloutSizeMapCommand), "updateCalloutSize")]
    [JsonDerivedType(typeof(UpdateCalloutValueMapCommand), "updateCalloutValue")]
    [JsonDerivedType(typeof(UpdateCalloutStyleMapCommand), "updateCalloutStyle")]
    [JsonDerivedType(typeof(AttachPropertyTemplateToCalloutCommand), "attachPropertyTemplateToCallout")]
    [JsonDerivedType(typeof(DetachPropertyTemplateFromCalloutCommand), "detachPropertyTemplateFromCallout")]

    [JsonDerivedType(typeof(LinkNestedMapCommand), "linkNestedMap")]
    [JsonDerivedType(typeof(UnlinkNestedMapCommand), "unlinkNestedMap")]

    [JsonDerivedType(typeof(ReferencedMapCommand), "referencedMap")]
    [JsonDerivedType(typeof(UnreferencedMapCommand), "unreferencedMap")]

    [JsonDerivedType(typeof(LinkObjectSourceCommand), "linkObjectSource")]
    [JsonDerivedType(typeof(UnlinkObjectSourceCommand), "unlinkObjectSource")]
    public abstract record BaseMapCommand
    {
        // Both flags default to false and are set only at creation, so a plain command is neither
        // an undo nor a redo.
        public bool IsUndo { get; init; } = false;
        public bool IsRedo { get; init; } = false;

        // Because this is required and the derived constructors do not set it, creating any
        // command needs an initializer such as new X(...) { ActionId = id }. JSON without it fails
        // to deserialize.
        public required Guid ActionId { get; init; }

        public long TimeStampCommand { get; init; }
        // This is the only settable member, so it can be stamped after the command has been
        // created or deserialized.
        public long ServerTimestamp { get; set; }

        // Derived records can override this to change the role needed. Otherwise Manager applies.
        public virtual AccessRole GetMinAccessRoleToExecute() => AccessRole.Manager;

        // Being protected, this lets only derived records construct the base.
        protected BaseMapCommand() {}
    }

}
