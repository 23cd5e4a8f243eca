/*
 * Turns a matrix definition into display records built from the nodes of one map branch.
 * ResolveAsync finds the branch for the tree type and loads the map aggregate. It overlays object
 * instance values on the nodes and then works out which matrix-referenced property templates each
 * node type owns. Ownership, inheritance flags and the inheritance tree type come either from live
 * database configuration or, when the branch has a published version, from that version's template
 * snapshot. The single VersionSnapshot chosen at the start decides this for every later step.
 * Referenced properties a node type does not own are removed both before and after inheritance
 * resolution, and time-typed values are rendered as durations while the records are built.
 */
namespace WelveLia.Services.Matrix;

using System.Collections.Generic;
using System.Globalization;
using WelveLia.Application.Interfaces.Matrix;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.EventSourcing.Versioning;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.ProcessModeling.Map.Inheritance;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;
using WelveLia.Shared.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

public class MatrixResolutionService : IMatrixResolutionService
{
    /// <summary>
    /// Published version number plus its template rows. When present, ownership and inheritance
    /// flags are read from these rows instead of the database, and inheritance runs on the Product
    /// tree.
    /// </summary>
    private sealed record VersionSnapshot(int VersionNumber, IReadOnlyList<PropertyTemplateSnapshot> Templates);

    /// <summary>
    /// Pairs a notation element name with a template id. It is matched against NodeState.Type, and
    /// level and system bindings both use it so they can be concatenated and grouped.
    /// </summary>
    private sealed record TemplateBinding(string NodeType, int PropertyTemplateId);

    private readonly IBranchResolverService branchResolver;
    private readonly IAggregateRepository<MapAggregate> aggregateRepository;
    private readonly IPropertyMaterializerService propertyMaterializer;
    private readonly WelveLia.Services.Interfaces.IObjectInstanceValueProvider objectInstanceValueProvider;
    private readonly WelveLia.Services.ProcessModeling.Map.Inheritance.IPropertyInheritanceResolver propertyInheritanceResolver;
    private readonly IPublishedVersionRepository publishedVersionRepository;
    /// <summary>
    /// Used for live queries. Time types, the cell additional-info flag and system bindings always
    /// come from here. Level bindings and inheritance flags come from here only when there is no
    /// published version.
    /// </summary>
    private readonly WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext databaseContext;
    private readonly IStringLocalizer<SharedResource> localizer;
    private readonly ILogger<MatrixResolutionService> logger;

    public MatrixResolutionService(
        IBranchResolverService branchResolver,
        IAggregateRepository<MapAggregate> aggregateRepository,
        IPropertyMaterializerService propertyMaterializer,
        WelveLia.Services.Interfaces.IObjectInstanceValueProvider objectInstanceValueProvider,
        WelveLia.Services.ProcessModeling.Map.Inheritance.IPropertyInheritanceResolver propertyInheritanceResolver,
        IPublishedVersionRepository publishedVersionRepository,
        PSDatabaseContext databaseContext,
        IStringLocalizer<SharedResource> localizer,
        ILogger<MatrixResolutionService> logger)
    {
        this.branchResolver = branchResolver;
        this.aggregateRepository = aggregateRepository;
        this.propertyMaterializer = propertyMaterializer;
        this.objectInstanceValueProvider = objectInstanceValueProvider;
        this.propertyInheritanceResolver = propertyInheritanceResolver;
        this.publishedVersionRepository = publishedVersionRepository;
        this.databaseContext = databaseContext;
        this.localizer = localizer;
        this.logger = logger;
    }

    /// <summary>
    /// Builds the result in a fixed order: branch, aggregate, object instance overlay, ownership
    /// map, first filter, optional actualization, inheritance, second filter, and finally
    /// formatting and record building. Each step replaces the nodes list with a new one.
    /// </summary>
    public async Task<MatrixResolutionResult> ResolveAsync(
        Matrix matrix,
        Guid mapId,
        TreeType treeType,
        CancellationToken cancellationToken)
    {
        var branchId = await branchResolver.ResolveBranchByTreeTypeAsync(mapId, treeType, cancellationToken);
        // A missing branch or aggregate is logged and yields an empty result with no columns, rows
        // or records, not an exception.
        if (branchId is null)
        {
            logger.LogWarning("Matrix {MatrixId}: no branch found for map {MapId} ({TreeType})", matrix.Id, mapId, treeType);
            return new MatrixResolutionResult(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<MatrixRecord>());
        }

        var aggregate = await aggregateRepository.LoadAsync(mapId, branchId.Value, long.MaxValue, cancellationToken);
        if (aggregate is null)
        {
            logger.LogWarning("Matrix {MatrixId}: map {MapId} aggregate not found", matrix.Id, mapId);
            return new MatrixResolutionResult(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<MatrixRecord>());
        }

        // Values are fetched for the aggregate's nodes and applied, producing the node list that
        // every later step works on.
        var objectInstanceValues = await ObjectInstanceNodeValues.GetForNodesAsync(
            objectInstanceValueProvider, mapId, branchId.Value, aggregate.Nodes, cancellationToken);
        var nodes = ObjectInstanceNodeValues.Apply(aggregate.Nodes, objectInstanceValues);

        var version = await LoadVersionSnapshotAsync(mapId, branchId.Value, cancellationToken);
        // Computed once as a set and shared by both filter passes and the ownership lookup.
        var referencedTemplateIds = MatrixPropertyAvailabilityService.CollectReferencedPropertyTemplateIds(matrix).ToHashSet();

        var availableTemplateIdsByNodeType = await LoadAvailableTemplateIdsByNodeTypeAsync(
            nodes, referencedTemplateIds, aggregate.Notation, aggregate.Level, version, cancellationToken);

        // This first pass runs before actualization, so only properties the node type owns, or
        // that the matrix does not reference, are sent to the materializer.
        nodes = FilterUnavailableMatrixProperties(nodes, referencedTemplateIds, availableTemplateIdsByNodeType);

        // Dynamic properties are actualized only on the live path. The batch call is skipped when
        // a published version exists or when no properties are left.
        if (version is null)
        {
            var propertiesToActualize = nodes
                .SelectMany(node => node.Properties ?? [])
                .ToList();

            if (propertiesToActualize.Count > 0)
            {
                await propertyMaterializer.ActualizeDynamicPropertiesBatchAsync(
                    propertiesToActualize,
                    new HashSet<Guid> { mapId },
                    cancellationToken);
            }
        }

        nodes = await ResolveInheritedPropertiesAsync(matrix, nodes, mapId, branchId.Value, version, cancellationToken);
        // The second pass is needed because the inheritance merge adds resolved properties without
        // checking node-type ownership. This pass removes any referenced template the node's type
        // does not own.
        nodes = FilterUnavailableMatrixProperties(nodes, referencedTemplateIds, availableTemplateIdsByNodeType);

        // Both lookups query the database whatever the version, and time ids are captured by the
        // formatter passed to the record builder.
        var showAdditionalInfoForCell = await GetShowAdditionalInfoForCellAsync(matrix, cancellationToken);
        var timePropertyTemplateIds = await GetTimePropertyTemplateIdsAsync(matrix, cancellationToken);
        var records = MatrixRecordBuilder.Build(
            matrix,
            nodes,
            showAdditionalInfoForCell,
            (propertyTemplateId, value) => FormatPropertyValue(propertyTemplateId, value, timePropertyTemplateIds));

        return MatrixResolutionResult.FromRecords(records);
    }

    /// <summary>
    /// Returns null when the branch has no published version. That null is what switches
    /// ResolveAsync and its helpers to the live-database path.
    /// </summary>
    private async Task<VersionSnapshot?> LoadVersionSnapshotAsync(Guid mapId, Guid branchId, CancellationToken cancellationToken)
    {
        var publishedVersion = await publishedVersionRepository.GetBySourceBranchIdAsync(mapId, branchId, cancellationToken);
        if (publishedVersion is null)
        {
            return null;
        }

        var templates = await propertyMaterializer.GetPropertyTemplateSnapshotsAsync(
            mapId,
            publishedVersion.PublishedVersionNumber,
            cancellationToken);
        return new VersionSnapshot(publishedVersion.PublishedVersionNumber, templates);
    }

    private async Task<List<NodeState>> ResolveInheritedPropertiesAsync(
        Matrix matrix,
        List<NodeState> nodes,
        Guid mapId,
        Guid branchId,
        VersionSnapshot? version,
        CancellationToken cancellationToken)
    {
        var referencedTemplateIds = MatrixPropertyAvailabilityService.CollectReferencedPropertyTemplateIds(matrix);
        // With no referenced templates or no nodes there is nothing to inherit, so the input list
        // is returned unchanged and the resolver is not called.
        if (referencedTemplateIds.Count == 0 || nodes.Count == 0)
        {
            return nodes;
        }

        // Keeps only referenced templates flagged IsInheritance. Distinct collapses repeated
        // template ids among snapshot rows, since the same template can appear under several
        // notation elements.
        var inheritanceTemplateIds = version is null
            ? await databaseContext.PropertyTemplates
                .AsNoTracking()
                .Where(template => referencedTemplateIds.Contains(template.Id) && template.IsInheritance)
                .Select(template => template.Id)
                .ToListAsync(cancellationToken)
            : version.Templates
                .Where(snapshot => referencedTemplateIds.Contains(snapshot.PropertyTemplateId) && snapshot.IsInheritance)
                .Select(snapshot => snapshot.PropertyTemplateId)
                .Distinct()
                .ToList();

        var inheritanceTemplates = inheritanceTemplateIds
            .Select(templateId => new PropertyTemplateInfo
            {
                PropertyTemplateId = templateId,
                IsInheritance = true
            })
            .ToList();

        // No inheritance template among the referenced ones means the resolver has nothing to do.
        if (inheritanceTemplates.Count == 0)
        {
            return nodes;
        }

        // One request per node, keyed by NodeId so results can be looked up per node. Only
        // referenced direct properties are sent, and a null Properties becomes an empty list.
        var requests = nodes.Select(node => new InheritanceBatchRequest(
            Key: node.NodeId,
            MapId: mapId,
            BranchId: branchId,
            NodeId: node.NodeId,
            DirectProperties: node.Properties?.Where(property => referencedTemplateIds.Contains(property.PropertyTemplateId)).ToList() ?? new())).ToList();
        // Without a published version, inheritance runs on the Analytic tree with no version map.
        // With one, it runs on the Product tree and this map is pinned to the version number. For
        // example, version 3 gives { mapId: 3 }.
        var treeType = version is null ? TreeType.Analytic : TreeType.Product;
        Dictionary<Guid, int>? versionByMapId = null;
        if (version is not null)
        {
            versionByMapId = new Dictionary<Guid, int>();
            var mapKey = mapId;
            versionByMapId[mapKey] = version.VersionNumber;
        }

        var resolvedByNodeId = await propertyInheritanceResolver.ResolveBatchAsync(
            requests,
            inheritanceTemplates,
            cancellationToken,
            treeType,
            versionByMapId);

        // Merge the resolver's output back: inheritance templates are replaced by the resolved
        // properties that carry a value. Non-inheritance templates pass through untouched, and a
        // node the resolver returned nothing for keeps its properties as-is.
        var resolvedSet = inheritanceTemplateIds.ToHashSet();
        return nodes.Select(node =>
        {
            if (!resolvedByNodeId.TryGetValue(node.NodeId, out var resolvedProperties))
            {
                return node;
            }

            var merged = (node.Properties ?? [])
                .Where(property => !resolvedSet.Contains(property.PropertyTemplateId))
                .ToList();

            // A resolved property survives only if it has a non-empty Value or at least one
            // catalog row, org structure value or file. If all of these are empty, the template is
            // simply absent from the merged node.
            merged.AddRange(resolvedProperties
                .Where(property =>
                    !string.IsNullOrEmpty(property.Value) ||
                    (property.CatalogRowValues is { Count: > 0 }) ||
                    (property.OrgStructValues is { Count: > 0 }) ||
                    (property.FileEntities is { Count: > 0 }))
                .Select(property => new NodePropertyState
                {
                    PropertyId = property.PropertyId,
                    PropertyTemplateId = property.PropertyTemplateId,
                    Value = property.Value,
                    AdditionalValue = property.AdditionalValue,
                    CatalogRowValues = property.CatalogRowValues,
                    OrgStructValues = property.OrgStructValues,
                    FileEntities = property.FileEntities
                }));

            // A with-expression produces a new node record carrying the merged list, so the input
            // node is left as it was.
            return node with { Properties = merged };
        }).ToList();
    }

    private async Task<HashSet<int>> GetTimePropertyTemplateIdsAsync(Matrix matrix, CancellationToken cancellationToken)
    {
        var templateIds = MatrixPropertyAvailabilityService.CollectReferencedPropertyTemplateIds(matrix);
        // No referenced templates returns an empty set without touching the database.
        if (templateIds.Count == 0)
        {
            return [];
        }

        // Templates are joined to base types on TypeId equal to PropertyTypeId. Only those whose
        // base type DataType is exactly "time" are kept.
        return await databaseContext.PropertyTemplates
            .AsNoTracking()
            .Join(
                databaseContext.BaseTypes.AsNoTracking(),
                propertyTemplate => propertyTemplate.TypeId,
                baseType => baseType.PropertyTypeId,
                (propertyTemplate, baseType) => new { propertyTemplate, baseType })
            .Where(x => templateIds.Contains(x.propertyTemplate.Id) && x.baseType.DataType == "time")
            .Select(x => x.propertyTemplate.Id)
            .ToHashSetAsync(cancellationToken);
    }

    /// <summary>
    /// Non-time templates, values that do not parse as an invariant-culture integer, and negative
    /// numbers are returned unchanged. Otherwise the value is treated as a number of seconds and
    /// split into days, hours, minutes and seconds.
    /// </summary>
    private string FormatPropertyValue(int propertyTemplateId, string value, IReadOnlySet<int> timePropertyTemplateIds)
    {
        if (!timePropertyTemplateIds.Contains(propertyTemplateId))
        {
            return value;
        }

        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var totalSeconds)
            || totalSeconds < 0)
        {
            return value;
        }

        // Worked example: 90061 gives 1 day (86400), 1 hour (3600 of the remaining 3661), 1 minute
        // and 1 second, so the output is "1 d 1 h 1 m 1 s" with fallback units.
        var days = totalSeconds / 86_400;
        var hours = totalSeconds % 86_400 / 3_600;
        var minutes = totalSeconds % 3_600 / 60;
        var seconds = totalSeconds % 60;

        var parts = new List<string>();
        // Zero components are left out, so 3600 becomes just "1 h". The seconds part is forced
        // when nothing else was added, so 0 becomes "0 s" rather than an empty string.
        if (days > 0) parts.Add(FormatDurationPart(days, "DayShort", "d"));
        if (hours > 0) parts.Add(FormatDurationPart(hours, "HourShort", "h"));
        if (minutes > 0) parts.Add(FormatDurationPart(minutes, "MinuteShort", "m"));
        if (seconds > 0 || parts.Count == 0) parts.Add(FormatDurationPart(seconds, "SecondShort", "s"));

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Looks up the unit label in the shared resources. It falls back to the one-letter unit when
    /// the key is missing or its value is blank.
    /// </summary>
    private string FormatDurationPart(long value, string localizationKey, string fallback)
    {
        var localized = localizer[localizationKey];
        var unit = localized.ResourceNotFound || string.IsNullOrWhiteSpace(localized.Value)
            ? fallback
            : localized.Value;

        return $"{value} {unit}";
    }

    /// <summary>
    /// Per-NodeType set of PropertyTemplate ids that a node of this type actually owns:
    /// the level bindings (current level, or the published version's snapshot) combined
    /// with the system element bindings of the notation.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, HashSet<int>>> LoadAvailableTemplateIdsByNodeTypeAsync(
        IReadOnlyCollection<NodeState> nodes,
        IReadOnlySet<int> referencedTemplateIds,
        string notation,
        int level,
        VersionSnapshot? version,
        CancellationToken cancellationToken)
    {
        // Returns an empty map for no nodes or no references. With no references the filter keeps
        // everything, and with no nodes there is nothing to filter.
        if (nodes.Count == 0 || referencedTemplateIds.Count == 0)
        {
            return new Dictionary<string, HashSet<int>>();
        }

        var nodeTypes = nodes.Select(node => node.Type).Distinct().ToList();
        // Lowercasing here and on the database side makes the notation name match
        // case-insensitive.
        var normalizedNotation = notation.ToLower();

        var levelBindings = version is null
            ? await LoadCurrentLevelBindingsAsync(nodeTypes, referencedTemplateIds, normalizedNotation, level, cancellationToken)
            : GetVersionLevelBindings(version, nodeTypes, referencedTemplateIds);

        var systemBindings = await LoadSystemBindingsAsync(
            nodeTypes, referencedTemplateIds, normalizedNotation, cancellationToken);

        // The two binding lists are merged per node type. Duplicate template ids collapse in the
        // HashSet, and a node type with no binding at all gets no entry.
        return levelBindings
            .Concat(systemBindings)
            .GroupBy(binding => binding.NodeType)
            .ToDictionary(
                group => group.Key,
                group => group.Select(binding => binding.PropertyTemplateId).ToHashSet());
    }

    /// <summary>
    /// Takes node templates at the aggregate's level number whose notation element matches both the
    /// notation and one of the node types. Only their visible, referenced property templates are
    /// returned.
    /// </summary>
    private async Task<List<TemplateBinding>> LoadCurrentLevelBindingsAsync(
        IReadOnlyCollection<string> nodeTypes,
        IReadOnlySet<int> referencedTemplateIds,
        string normalizedNotation,
        int level,
        CancellationToken cancellationToken)
    {
        return await databaseContext.NodeTemplates
            .AsNoTracking()
            .Where(nodeTemplate =>
                nodeTemplate.Level != null &&
                nodeTemplate.Level.LevelNumber == level &&
                nodeTemplate.NotationElement != null &&
                nodeTemplate.NotationElement.Notation.Name.ToLower() == normalizedNotation &&
                nodeTypes.Contains(nodeTemplate.NotationElement.Name))
            .SelectMany(nodeTemplate => nodeTemplate.PropertyTemplates
                .Where(template => template.Visible && referencedTemplateIds.Contains(template.Id))
                .Select(template => new TemplateBinding(nodeTemplate.NotationElement!.Name, template.Id)))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Snapshot counterpart of the live level query, with the same visible and referenced
    /// conditions. It has no level condition, so every matching snapshot row counts.
    /// </summary>
    private static List<TemplateBinding> GetVersionLevelBindings(
        VersionSnapshot version,
        IReadOnlyCollection<string> nodeTypes,
        IReadOnlySet<int> referencedTemplateIds)
    {
        return version.Templates
            .Where(snapshot => snapshot.Visible && referencedTemplateIds.Contains(snapshot.PropertyTemplateId) && nodeTypes.Contains(snapshot.NotationElementName))
            .Select(snapshot => new TemplateBinding(snapshot.NotationElementName, snapshot.PropertyTemplateId))
            .ToList();
    }

    /// <summary>
    /// Takes hidden templates marked DefaultProperty that hang directly off the notation element.
    /// They are used on both paths, with no level or version condition.
    /// </summary>
    private async Task<List<TemplateBinding>> LoadSystemBindingsAsync(
        IReadOnlyCollection<string> nodeTypes,
        IReadOnlySet<int> referencedTemplateIds,
        string normalizedNotation,
        CancellationToken cancellationToken)
    {
        return await databaseContext.NotationElements
            .AsNoTracking()
            .Where(element => element.Notation.Name.ToLower() == normalizedNotation
                && nodeTypes.Contains(element.Name))
            .SelectMany(element => element.PropertyTemplates
                .Where(template => !template.Visible && template.DefaultProperty && referencedTemplateIds.Contains(template.Id))
                .Select(template => new TemplateBinding(element.Name, template.Id)))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Properties the matrix does not reference always pass. A referenced property passes only if
    /// its node type's set contains it. For example, with referenced {5,7} and a "Task" set of {5},
    /// property 7 is dropped while an unreferenced 9 is kept. A node type missing from the map
    /// loses all referenced properties.
    /// </summary>
    private static List<NodeState> FilterUnavailableMatrixProperties(
        IEnumerable<NodeState> nodes,
        IReadOnlySet<int> referencedTemplateIds,
        IReadOnlyDictionary<string, HashSet<int>> availableTemplateIdsByNodeType)
    {
        return nodes.Select(node =>
        {
            availableTemplateIdsByNodeType.TryGetValue(node.Type, out var availableTemplateIds);
            var properties = (node.Properties ?? [])
                .Where(property => !referencedTemplateIds.Contains(property.PropertyTemplateId) || (availableTemplateIds?.Contains(property.PropertyTemplateId) ?? false))
                .ToList();

            return node with { Properties = properties };
        }).ToList();
    }

    private async Task<bool> GetShowAdditionalInfoForCellAsync(Matrix matrix, CancellationToken cancellationToken)
    {
        // Without a cell template the flag is false. Otherwise it is true only if that template
        // has an org structure template with ShowIsAdditionalInfo set. An unknown id yields the
        // default, false.
        if (matrix.CellPropertyTemplateId is not int cellPropertyTemplateId)
        {
            return false;
        }

        return await databaseContext.PropertyTemplates
            .AsNoTracking()
            .Where(property => property.Id == cellPropertyTemplateId)
            .Select(property => property.OrgStructureTemplate != null && property.OrgStructureTemplate.ShowIsAdditionalInfo)
            .SingleOrDefaultAsync(cancellationToken);
    }
}
