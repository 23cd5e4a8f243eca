/*
 * Mapster rules that convert process-map data in two directions: map DTOs into the Export* schema
 * types when exporting, and Export* schema types into map commands, property state or comment
 * entities when importing. Register hands one shared TypeAdapterConfig to each Configure method,
 * and each adds its pairs of source and target types. Every rule that produces a command inherits
 * the object-to-BaseMapCommand rule, so the undo/redo flags, action id and timestamps are never
 * filled by these mappings. Ignored members are left at their defaults by the mapper, and members
 * that are not named are matched by name.
 */
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Calloout;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.PmmCore.Schema;
using WelveLia.Shared.DTOs.ProcessModeling.Properties;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Enums;
using Mapster;
using System;
using ExportNode = WelveLia.PmmCore.Schema.ExportNode;

namespace WelveLia.Mappings;

internal partial class ImportExportProfile : IRegister {
    /// <summary>
    /// All seven Configure methods write into the same config object, so a rule added in one method
    /// can be referenced by name from another, as the command rules do with the base command rule.
    /// </summary>
    public void Register(TypeAdapterConfig config) {
        ConfigureNodes(config);
        ConfigureCallouts(config);
        ConfigureCommands(config);
        ConfigureComments(config);
        ConfigureNotations(config);
        ConfigureProperties(config);
        ConfigureConnectors(config);
    }

    /// <summary>
    /// Elements is ignored, so exporting a notation leaves its element list unmapped; the element
    /// type still has its own name-matched rule below.
    /// </summary>
    private void ConfigureNotations(TypeAdapterConfig config) {
        config.NewConfig<NotationDTO, ExportNotation>()
            .Ignore(dest => dest.Elements);

        config.NewConfig<NotationElementDTO, ExportNotationElement>();
    }

    private void ConfigureCommands(TypeAdapterConfig config) {
        // Using object as the source makes this a base rule that any source can inherit. The five
        // ignored members are execution metadata rather than content of the imported file.
        config.NewConfig<object, BaseMapCommand>()
            .Ignore(dest => dest.IsRedo)
            .Ignore(dest => dest.IsUndo)
            .Ignore(a => a.ActionId)
            .Ignore(a => a.ServerTimestamp)
            .Ignore(a => a.TimeStampCommand);
    }

    private void ConfigureConnectors(TypeAdapterConfig config) {
        // Import of a connector into an add command. The file's Text and Type become Label and
        // EdgeType, while the command's own Type and its style and property members are skipped.
        // For each end, an explicit relative anchor wins; when it is null, the old point index is
        // turned into an anchor by FromLegacyHandle, so files that carry only indices still
        // produce anchors.
        config.NewConfig<ExportConnector, AddConnectorMapCommand>()
            .Inherits<object, BaseMapCommand>()
            .Ignore(dest => dest.Type)
            .Ignore(dest => dest.Markers)
            .Ignore(dest => dest.Properties)
            .Ignore(dest => dest.LabelBorderColor)
            .Ignore(dest => dest.LabelBorderVisible)
            .Ignore(dest => dest.LabelBackgroundColor)
            .Map(dest => dest.Label, src => src.Text)
            .Map(dest => dest.EdgeType, src => src.Type)
            .Map(dest => dest.ConnectorId, src => src.Id)
            .Map(dest => dest.ToNodeId, src => src.TargetNodeId)
            .Map(dest => dest.FromNodeId, src => src.SourceNodeId)
            .Map(dest => dest.SourceAnchor, src => src.SourceAnchor != null ? 
                new ConnectorAnchor(src.SourceAnchor.RelX, src.SourceAnchor.RelY) :
                ConnectorAnchors.FromLegacyHandle(src.SourcePointIndex))
            .Map(dest => dest.TargetAnchor, src => src.TargetAnchor != null ?
                new ConnectorAnchor(src.TargetAnchor.RelX, src.TargetAnchor.RelY) :
                ConnectorAnchors.FromLegacyHandle(src.TargetPointIndex))
            ;

        // Export of a connector, with most styling flattened from Data. Each end is written twice:
        // as the anchor itself and as the nearest legacy point index, with true selecting the
        // source end and false the target end. Source and Target are written through ToString, so
        // the export holds node ids as strings.
        config.NewConfig<MapConnectorDto, ExportConnector>()
            .Ignore(dest => dest.Animated)
            .Map(dest => dest.Text, src => src.Label)
            .Map(dest => dest.Color, src => src.Data.Color)
            .Map(dest => dest.LineColor, src => src.Data.LineColor)
            .Map(dest => dest.MarkerEnd, src => src.MarkerEnd)
            .Map(dest => dest.FontSize, src => src.Data.FontSize)
            .Map(dest => dest.FontBold, src => src.Data.FontBold)
            .Map(dest => dest.MarkerStart, src => src.MarkerStart)
            .Map(dest => dest.LineStyle, src => src.Data.LineStyle)
            .Map(dest => dest.Waypoints, src => src.Data.Waypoints)
            .Map(dest => dest.FontItalic, src => src.Data.FontItalic)
            .Map(dest => dest.SourceAnchor, src => src.Data.SourceAnchor)
            .Map(dest => dest.TargetAnchor, src => src.Data.TargetAnchor)
            .Map(dest => dest.SourcePointIndex, src => ConnectorAnchors.ToNearestLegacyHandleId(src.Data.SourceAnchor, true))
            .Map(dest => dest.TargetPointIndex, src => ConnectorAnchors.ToNearestLegacyHandleId(src.Data.TargetAnchor, false))
            .Map(dest => dest.MarkerMiddle, src => src.Data.MarkerMiddle)
            .Map(dest => dest.SourceNodeId, src => src.Source.ToString())
            .Map(dest => dest.TargetNodeId, src => src.Target.ToString())
            .Map(dest => dest.LabelPosition, src => src.Data.LabelPosition)
            .Map(dest => dest.FontUnderline, src => src.Data.FontUnderline)
            .Map(dest => dest.FontStrikethrough, src => src.Data.FontStrikethrough)
           ;

        // Waypoints follow connectors in both directions and are copied by matching member names.
        config.NewConfig<ExportConnectorWaypoint, ConnectorWaypoint>();
        config.NewConfig<MapConnectorWaypointDto, ExportConnectorWaypoint>();

        // The anchor type is copied to its export form by matching member names.
        config.NewConfig<ConnectorAnchor, ExportConnectorAnchor>();
    }

    private void ConfigureNodes(TypeAdapterConfig config) {
        // Import of a node into an add command: Id, Text, SourceId and TextPlacement are renamed,
        // and group, properties, nested map and referenced title are left unset.
        config.NewConfig<ExportNode, AddNodeMapCommand>()
            .Inherits<object, BaseMapCommand>()
            .Ignore(dest => dest.GroupId)
            .Ignore(dest => dest.Properties)
            .Ignore(dest => dest.NestedMapId)
            .Ignore(dest => dest.ReferencedMapTitle)
            .Map(dest => dest.NodeId, src => src.Id)
            .Map(dest => dest.Label, src => src.Text)
            .Map(dest => dest.ReferencedMapId, src => src.SourceId)
            .Map(dest => dest.LabelPlacement, src => src.TextPlacement);

        // Export of a node flattens Position into X and Y and reads the rest from Data. A null
        // label is written as an empty string, so Text is never null in the output. The ignored
        // members (numbering, time, children, callouts, colours, font size, properties) get no
        // value from this rule.
        config.NewConfig<MapNodeDto, ExportNode>()
            .Ignore(dest => dest.Time)
            .Ignore(dest => dest.Number)
            .Ignore(dest => dest.Children)
            .Ignore(dest => dest.Callouts)
            .Ignore(dest => dest.FontSize)
            .Ignore(dest => dest.TextColor)
            .Ignore(dest => dest.FillColor)
            .Ignore(dest => dest.Properties)
            .Ignore(dest => dest.BorderColor)
            .Ignore(dest => dest.BorderDashed)
            .Ignore(dest => dest.IsDefaultStartSequence)
            .Map(dest => dest.X, src => src.Position.X)
            .Map(dest => dest.Y, src => src.Position.Y)
            .Map(dest => dest.Markers, src => src.Data.Markers)
            .Map(dest => dest.Text, src => src.Data.Label ?? "")
            .Map(dest => dest.SourceId, src => src.Data.SourceId)
            .Map(dest => dest.ParentId, src => src.Data.ParentId)
            .Map(dest => dest.TextPlacement, src => src.Data.LabelPlacement);

        // Node style is copied member by member by name.
        config.NewConfig<MapNodeStyleDto, Style>();
    }

    private void ConfigureProperties(TypeAdapterConfig config) {
        // Builds a property update command from an exported property. Node, property and template
        // ids are ignored here, so only the value members and CatalogValues (renamed
        // CatalogRowValues) come from the file.
        config.NewConfig<ExportProperty, UpdatePropertyValueToNodeMapCommand>()
            .Inherits<object, BaseMapCommand>()
            .Ignore(dest => dest.NodeId)
            .Ignore(dest => dest.PropertyId)
            .Ignore(dest => dest.AdditionalValue)
            .Ignore(dest => dest.PropertyTemplateId)
           .Map(dest => dest.CatalogRowValues, src => src.CatalogValues)
           ;

        // TwoWays also registers the reverse direction, so NodePropertyState converts back to
        // ExportProperty with CatalogRowValues returning to CatalogValues.
        config.NewConfig<ExportProperty, NodePropertyState>()
            .Ignore(dest => dest.AdditionalValue)
            .Ignore(dest => dest.PropertyTemplateId)
            .TwoWays()
            .Map(dest => dest.CatalogRowValues, src => src.CatalogValues);

        // Both directions rename FileName to Name and back.
        config.NewConfig<ExportProperty.FileEntity, FileEntityViewModel>()
            .TwoWays()
            .Map(dest => dest.Name, src => src.FileName);

        // Two renames apply in both directions: MainField pairs with MainFieldValue and
        // AdditionalField pairs with AdditionFieldValue.
        config.NewConfig<ExportProperty.CatalogValue, CatalogPropertyDto>()
            .TwoWays()
            .Map(dest => dest.MainFieldValue, src => src.MainField)
            .Map(dest => dest.AdditionFieldValue, src => src.AdditionalField);

        config.NewConfig<ExportProperty.CatalogField, CatalogFieldValueDto>()
            .TwoWays();

        // The target members are named with nameof strings instead of lambdas, and TwoWays
        // registers the reverse direction as well.
        config.NewConfig<ExportProperty.OrgStructValue, OrgStructurePropertyDto>()
            .Map(nameof(OrgStructurePropertyDto.MainValue), src => src.MainValue)
            .Map(nameof(OrgStructurePropertyDto.SelectedEntity), src => src.SelectedEntity)
            .Map(nameof(OrgStructurePropertyDto.AdditionalValue), src => src.AdditionalValue)
            .Map(nameof(OrgStructurePropertyDto.SelectedBusinessRoleId), src => src.SelectedBusinessRoleId)
            .TwoWays();

        // IsDefault is renamed DefaultProperty, and Group is left empty on export.
        config.NewConfig<PropertyTemplateFullDto, ExportPropertyTemplate>()
            .Ignore(dest => dest.Group)
            .Map(dest => dest.DefaultProperty, src => src.IsDefault);
    }

    private void ConfigureCallouts(TypeAdapterConfig config) {
        // Import of a callout. CalloutId comes from Guid.NewGuid on every mapping, so importing
        // the same file twice gives two distinct callouts; node, group, display flags and font
        // settings are left unset.
        config.NewConfig<ExportCallout, AddCalloutMapCommand>()
            .Inherits<object, BaseMapCommand>()
            .Ignore(dest => dest.NodeId)
            .Ignore(dest => dest.GroupId)
            .Ignore(dest => dest.ShowName)
            .Ignore(dest => dest.ShowTime)
            .Ignore(dest => dest.FontSize)
            .Ignore(dest => dest.FontBold)
            .Ignore(dest => dest.TextColor)
            .Ignore(dest => dest.ShowNumber)
            .Ignore(dest => dest.FontItalic)
            .Ignore(dest => dest.FontUnderline)
            .Ignore(dest => dest.FontUnderline)
            .Ignore(dest => dest.FontStrikethrough)
            .Ignore(dest => dest.PropertyTemplateIds)
            .Map(dest => dest.CalloutId, src => Guid.NewGuid());

        // Export of a callout flattens Position into X and Y, and writes the label from Data as
        // Value.
        config.NewConfig<MapCalloutDto, ExportCallout>()
            .Ignore(dest => dest.Type)
            .Ignore(dest => dest.Locked)
            .Ignore(dest => dest.PropertyTemplateNames)
            .Map(dest => dest.X, src => src.Position.X)
            .Map(dest => dest.Y, src => src.Position.Y)
            .Map(dest => dest.Value, src => src.Data.Label)
            .Map(dest => dest.GroupId, src => src.Data.GroupId);
    }

    private void ConfigureComments(TypeAdapterConfig config) {
        // Imported comments get new ids. Map, branch, replies and linked elements are set by
        // MapCommentsImporter; a reply is joined through its parent's Replies.
        config.NewConfig<ExportComment, Domain.ProcessModeling.Entities.Map.MapComment>()
            .Map(dest => dest.Id, src => Guid.NewGuid())
            .Map(dest => dest.AuthorUserId, src => src.UserId)
            .Map(dest => dest.CreatedAt, src => src.Date)
            .Map(dest => dest.EditedAt, src => src.EditDate)
            .Map(dest => dest.ResolvedAt, src => src.IsResolved ? src.ResolveDate : (DateTime?)null)
            .Map(dest => dest.ResolvedByUserId, src => ParseGuid(src.ResolverId))
            .Map(dest => dest.ApprovalActionType, src => ParseActionType(src.ApprovalActionType))
            .Ignore(dest => dest.ParentCommentId, dest => dest.LinkedElements, dest => dest.Replies,
                dest => dest.ParentComment, dest => dest.Map, dest => dest.CreatedOnBranch);
    }

    /// <summary>
    /// Null, empty or malformed strings give null rather than an exception; "abc" gives null.
    /// </summary>
    private static Guid? ParseGuid(string? value) => Guid.TryParse(value, out var id) ? id : null;

    /// <summary>
    /// Enum.TryParse matches member names case-sensitively and also accepts numeric strings, so "5"
    /// parses to the value 5 even if no member has it; anything else unparseable gives null.
    /// </summary>
    private static Domain.ProcessModeling.Enums.ApprovalHistoryActionType? ParseActionType(string? value) =>
        Enum.TryParse<Domain.ProcessModeling.Enums.ApprovalHistoryActionType>(value, out var type) ? type : null;
}
