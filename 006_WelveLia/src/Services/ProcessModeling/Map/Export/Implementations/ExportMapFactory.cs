/*
 * Builds a nested export tree from a map's flat lists of nodes, callouts, connectors and
 * properties. Create starts from nodes with no GroupId, and GetExportNode recurses by taking as
 * children the nodes whose GroupId equals the current node's Id. Mapster maps the base objects,
 * and `with` expressions fill in the nested lists. Connectors are mapped last and kept only when
 * both ends were exported.
 */
using MapsterMapper;
using WelveLia.Common.Interfaces;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Shared.Extensions;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Export.Implementations;

internal sealed class ExportMapFactory(IMapper mapper) : IExportMapFactory, IScopedService
{
    public ExportMap Create(MapExportContext context)
    {
        // Only top-level nodes start here; grouped nodes are reached through their group's
        // recursion, so a node whose GroupId matches no node in the list is never exported.
        var rootNodes = context.Nodes
            .Where(node => node.Data.GroupId is null);

        var result = new ExportMap
        {
            Name = context.MapName,
            Notation = context.Notation,
            ParentNodeId = context.LinkedNodeId?.ToString(),
            Nodes = GetExportNodes(context, rootNodes).ToList()
        };

        // Collects the ids of exported nodes through Flatten over Children, treating null Children
        // as empty, for the connector filter below.
        var exportedNodeIds = result.Nodes
            .Flatten(node => node.Children ?? [])
            .Select(node => node.Id)
            .ToHashSet();

        // A connector that touches any node left out of the tree is dropped, so the export never
        // refers to a node it lacks.
        return result with
        {
            Connectors = GetExportConnectors(context.Connectors)
                .Where(connector =>
                    exportedNodeIds.Contains(connector.SourceNodeId) &&
                    exportedNodeIds.Contains(connector.TargetNodeId))
                .ToList()
        };
    }

    private IEnumerable<ExportNode> GetExportNodes(
        MapExportContext context,
        IEnumerable<MapNodeDto> nodes)
        => nodes.Select(node => GetExportNode(node, context));

    private ExportNode GetExportNode(MapNodeDto node, MapExportContext context)
    {
        var children = context.Nodes
            .Where(child => child.Data.GroupId == node.Id);

        var callouts = context.Callouts
            .Where(callout => callout.Data.NodeId == node.Id);

        // SingleOrDefault throws if two property entries share this node's ElementId; with no
        // entry, the node gets an empty property list.
        var properties = context.NodesProperties
            .SingleOrDefault(prop => prop.ElementId == node.Id)?.Properties;

        return mapper.Map<ExportNode>(node) with
        {
            Children = GetExportNodes(context, children).ToList(),
            Callouts = GetExportCallouts(context, callouts).ToList(),
            Properties = GetExportProperties(
                context,
                properties ?? []).ToList()
        };
    }

    private IEnumerable<ExportCallout> GetExportCallouts(
        MapExportContext context,
        IEnumerable<MapCalloutDto> callouts)
    {
        return callouts.Select(callout =>
        {
            var result = mapper.Map<ExportCallout>(callout) with { };

            var names = context.Configuration?
                .PropertyTemplates
                .Where(template => callout.Data.CalloutSelectedProps.Contains(template.Id))
                .Select(template => template.Name)
                .ToList();

            // A null Configuration gives an empty list rather than null, and selected ids with no
            // matching template are skipped.
            result.PropertyTemplateNames = names ?? [];

            return result;
        });
    }

    private IEnumerable<ExportProperty> GetExportProperties(
        MapExportContext context,
        IEnumerable<PropertyStateBase> properties)
    {
        return properties
            .Select(prop =>
            {
                // If the template id has no match or Configuration is null, Name and DisplayName
                // stay null, but the property is still exported.
                var template = context.Configuration?
                    .PropertyTemplates
                    .FirstOrDefault(t => t.Id == prop.PropertyTemplateId);

                return mapper.Map<ExportProperty>(prop) with
                {
                    Name = template?.Name,
                    DisplayName = template?.DisplayName
                };
            });
    }

    private List<ExportConnector> GetExportConnectors(IEnumerable<MapConnectorDto> connectors)
        => mapper.Map<List<ExportConnector>>(connectors);
}
