/*
 * Turns an imported map export into a flat array of map commands, to be applied in the order
 * given. Create builds one shared context holding the map id, action id, notation, property
 * templates and a Unix-millisecond timestamp. It then emits all node commands before any connector
 * command. Each node yields its add command, then its callouts, its non-empty property values and,
 * recursively, its children, which carry their parent's id as GroupId. TimeStampCommand is shared
 * by every command, while ServerTimestamp is read from the time provider again for each command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MapsterMapper;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Calloout;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Common.Interfaces;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Import.Implementations;

internal sealed class MapImportCommandsFactory : IMapImportCommandsFactory, IScopedService
{
    private readonly IMapper _mapper;
    private readonly IDateTimeProvider _timeProvider;

    /// <summary>
    /// Values copied into every generated command; PropTemplates is only used to turn callout and
    /// property template names into template ids.
    /// </summary>
    private record CommandContext
    {
        public required Guid MapId { get; init; }
        public required Guid ActionId { get; init; }
        public required long TimeStamp { get; init; }
        public required string Notation { get; init; }
        public required List<ExportPropertyTemplate> PropTemplates { get; init; }
    }

    /// <summary>
    /// Adds the node being processed; GroupId stays null for top-level nodes and holds the parent's
    /// NodeId for nested ones.
    /// </summary>
    private sealed record NodeCommandContext : CommandContext
    {
        public Guid? GroupId { get; init; }
        public required Guid NodeId { get; init; }
    }

    public MapImportCommandsFactory(IMapper mapper, IDateTimeProvider timeProvider)
    {
        _mapper = mapper;
        _timeProvider = timeProvider;
    }


    public BaseMapCommand[] Create(MapImportContext context, ExportMap importedMap)
    {
        // The timestamp is taken once here so one import shares a single TimeStampCommand; with no
        // Config the template list is empty, so callouts get no template ids and every property
        // command is skipped.
        var commandContext = new CommandContext
        {
            MapId = context.MapId,
            ActionId = context.ActionId,
            Notation = context.Notation,
            PropTemplates = context.Config?.PropertyTemplates
                ?? [],
            TimeStamp = new DateTimeOffset(_timeProvider.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds(),
        };

        List<BaseMapCommand> listCommand = [];

        // AddRange enumerates the lazy sequences here, so all node commands, including nested
        // ones, come before any connector command.
        listCommand.AddRange(GetNodesCommands(commandContext, importedMap.Nodes));
        listCommand.AddRange(GetConnectorsCommands(commandContext, importedMap.Connectors
            ?? []));

        return listCommand.ToArray();

    }
    /// <summary>
    /// new Guid(node.Id) throws FormatException when the id is not a GUID string; GroupId is left
    /// unset, so top-level nodes get null.
    /// </summary>
    private IEnumerable<BaseMapCommand> GetNodesCommands(CommandContext context, IEnumerable<ExportNode> nodes)
        => nodes.SelectMany(node => GetNodeCommands(node, new NodeCommandContext
        {
            MapId = context.MapId,
            NodeId = new Guid(node.Id),
            ActionId = context.ActionId,
            Notation = context.Notation,
            TimeStamp = context.TimeStamp,
            PropTemplates = context.PropTemplates
        }));
    private IEnumerable<BaseMapCommand> GetConnectorsCommands(CommandContext context, IEnumerable<ExportConnector> connectors) =>
        connectors.Select(connector =>
        {
            // The marker, line style and type values are combined with the map's notation to
            // choose the connector Type, replacing the Type the mapper produced.
            var visualProperties = new WelveLia.Shared.Helpers.ConnectionTypeToMarkersResolver.ConnectorVisualProperties(
                connector.MarkerStart, connector.MarkerEnd, connector.LineStyle, connector.MarkerMiddle, connector.Type);

            return _mapper.Map<AddConnectorMapCommand>(connector) with
            {
                ActionId = context.ActionId,
                TimeStampCommand = context.TimeStamp,
                ServerTimestamp = new DateTimeOffset(_timeProvider.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                Type = WelveLia.Shared.Helpers.ConnectionTypeToMarkersResolver
                    .GetConnectionTypeFromVisualProperties(context.Notation, visualProperties)
            };
        });

    private IEnumerable<BaseMapCommand> GetNodeCommands(ExportNode node, NodeCommandContext context)
    {
        List<BaseMapCommand> listCommand = [];

        // The node's add command comes first, so it precedes its own callouts, properties and any
        // child's add command.
        listCommand.Add(_mapper.Map<AddNodeMapCommand>(node) with
        {
            GroupId = context.GroupId,
            ActionId = context.ActionId,
            TimeStampCommand = context.TimeStamp,
            ServerTimestamp = new DateTimeOffset(_timeProvider.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds()
        });

        listCommand.AddRange(GetCalloutCommands(context, node.Callouts
                ?? []));
        listCommand.AddRange(GetPropertyCommands(context, node.Properties
                ?? []));
        listCommand.AddRange(GetChildrenCommands(context, node.Children
                ?? []));

        return [.. listCommand];
    }

    private IEnumerable<BaseMapCommand> GetChildrenCommands(NodeCommandContext context, IEnumerable<ExportNode> children) =>
        children.SelectMany(child => GetNodeCommands(child, context with { GroupId = context.NodeId, NodeId = new Guid(child.Id) }));

    private IEnumerable<BaseMapCommand> GetCalloutCommands(NodeCommandContext context, IEnumerable<ExportCallout> callouts)
    {
        foreach (var callout in callouts)
        {
            // Width and height below the minimum callout size are raised to it, and this changes
            // the imported callout object itself.
            var (minWidth, minHeight) = WelveLia.Shared.Constants.DefaultShapeSettings.GetMinimalCalloutSize();
            
            if (callout.Width < minWidth)
            {
                callout.Width = minWidth;
            }
            if (callout.Height < minHeight)
            {
                callout.Height = minHeight;
            }

            // A template matches on Name or DisplayName; each template is checked once, so one
            // matching both is listed once.
            var templates = context.PropTemplates.Where(template =>
                    callout.PropertyTemplateNames.Contains(template.Name) ||
                    callout.PropertyTemplateNames.Contains(template.DisplayName));

            yield return _mapper.Map<AddCalloutMapCommand>(callout) with
            {
                NodeId = context.NodeId,
                GroupId = context.GroupId,
                ActionId = context.ActionId,
                TimeStampCommand = context.TimeStamp,
                PropertyTemplateIds = [.. templates.Select(template => template.Id)],
                ServerTimestamp = new DateTimeOffset(_timeProvider.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds()
            };
        }
    }
    private IEnumerable<BaseMapCommand> GetPropertyCommands(NodeCommandContext context, IEnumerable<ExportProperty> properties)
    {
        // Empty properties are dropped; the first template whose Name or DisplayName matches is
        // used, and a property with no match produces no command.
        foreach (var property in properties.Where(prop => !prop.IsEmpty))
        {
            var template = context.PropTemplates
                .FirstOrDefault(template =>
                    template.Name == property.Name ||
                    template.DisplayName == property.DisplayName);

            if (template is null)
            {
                continue;
            }

            // The template found above supplies PropertyTemplateId, and the node id comes from the
            // context.
            yield return _mapper.Map<UpdatePropertyValueToNodeMapCommand>(property) with
            {
                NodeId = context.NodeId,
                ActionId = context.ActionId,
                PropertyTemplateId = template.Id,
                TimeStampCommand = context.TimeStamp,
                ServerTimestamp = new DateTimeOffset(_timeProvider.UtcNow, TimeSpan.Zero).ToUnixTimeMilliseconds()
            };
        }
    }
}
