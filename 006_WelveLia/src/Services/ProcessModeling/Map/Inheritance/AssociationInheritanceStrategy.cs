/*
 * Builds an inherited property value for a node from every parent linked to it by an incoming
 * association connector. For each such connector it skips sources that reference another map, have
 * no property states, or hold an empty value for the requested template. Text values from the
 * remaining sources are concatenated, and their catalog, org-structure and file lists are
 * appended. If no source contributed, it returns null. Otherwise the result names the first
 * contributing source and is not editable. A connector counts as an association when its explicit
 * connection type says so, or, when no type is set, when it has the legacy dotted style with
 * matching markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using static WelveLia.Services.ProcessModeling.Map.Inheritance.InheritanceDtos;

namespace WelveLia.Services.ProcessModeling.Map.Inheritance;

/// <summary>
/// МЕТОД-1: наследование через ассоциативный коннектор (точечная линия)
/// от родителя к потомку.
/// </summary>
internal static class AssociationInheritanceStrategy
{
    public static InheritanceResult? Resolve(InheritanceInput input)
    {
        var assocIncoming = input.AllConnectors
            .Where(c => IsAssociationConnector(c) && c.TargetId == input.CurrentNode.Id)
            .ToList();

        if (assocIncoming.Count == 0)
            return null;

        var mergedValues = new List<string>();
        var mergedCatalog = new List<CatalogPropertyDto>();
        var mergedOrgStruct = new List<OrgStructurePropertyDto>();
        var mergedFiles = new List<FileEntityViewModel>();
        Guid? firstSourceId = null;

        foreach (var connector in assocIncoming)
        {
            // If the source node is not in AllNodes, src is null and passes the reference check,
            // so the source is still read through its SourceId.
            var src = input.AllNodes.FirstOrDefault(n => n.Id == connector.SourceId);

            // Ссылочный узел пропускаем
            if (src is { ReferencedMapId: not null })
                continue;

            if (!input.NodeProperties.TryGetValue(connector.SourceId, out var srcProps))
                continue;

            // Only the first property state matching the template is used, even if a source has
            // several.
            var prop = srcProps.FirstOrDefault(p => p.PropertyTemplateId == input.PropertyTemplateId);
            if (NodeTypeHelper.IsPropertyEmpty(prop))
                continue;

            // Records the first contributing source in connector order; sources skipped before it
            // do not count.
            firstSourceId ??= connector.SourceId;

            if (!string.IsNullOrEmpty(prop!.Value))
                mergedValues.Add(prop.Value!);
            if (prop.CatalogRowValues is { Count: > 0 })
                mergedCatalog.AddRange(prop.CatalogRowValues);
            if (prop.OrgStructValues is { Count: > 0 })
                mergedOrgStruct.AddRange(prop.OrgStructValues);
            if (prop.FileEntities is { Count: > 0 })
                mergedFiles.AddRange(prop.FileEntities);
        }

        // Reached with null only when every incoming connector was skipped.
        if (firstSourceId is null)
            return null;

        // Text values are joined in connector order, so parents with "A" and "B" give "A, B";
        // empty lists become null instead of empty collections.
        return new InheritanceResult
        {
            Value = mergedValues.Count > 0 ? string.Join(", ", mergedValues) : null,
            CatalogRowValues = mergedCatalog.Count > 0 ? mergedCatalog : null,
            OrgStructValues = mergedOrgStruct.Count > 0 ? mergedOrgStruct : null,
            FileEntities = mergedFiles.Count > 0 ? mergedFiles : null,
            SourceNodeId = firstSourceId.Value,
            SourceType = InheritanceSourceType.Association,
            AllowToEdit = false,
        };
    }

    /// <summary>Публичный доступ к логике определения ассоциативного коннектора.</summary>
    internal static bool IsAssociationConnectorPublic(InheritanceDtos.MapConnectorDto connector)
        => IsAssociationConnector(connector);

    /// <summary>
    /// Ассоциативный коннектор идентифицируется по двум признакам:
    /// 1. ConnectionType == Association (явная миграция из NodeConnectors)
    /// 2. Legacy fallback: LineStyle == "dotted" AND MarkerEnd == "arrowLine" AND MarkerStart == "line"
    ///    (данные ещё не прошли через миграцию)
    /// </summary>
    private static bool IsAssociationConnector(InheritanceDtos.MapConnectorDto connector)
    {
        // An explicit type takes precedence, so a dotted connector whose type is set to something
        // other than Association is rejected.
        if (connector.ConnectionType.HasValue)
            return connector.ConnectionType == WelveLia.Shared.Enums.ConnectionType.Association;

        // Legacy fallback
        return connector is { LineStyle: "dotted", MarkerEnd: "arrowLine", MarkerStart: "line" };
    }
}
