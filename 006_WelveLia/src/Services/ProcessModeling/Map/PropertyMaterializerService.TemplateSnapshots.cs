/*
 * Rebuilds the stored property-template snapshots for one published version of a map, replacing
 * whatever that map and version number held before. It loads the map to learn which node types it
 * uses, then copies property templates from three sources: node templates at the map's level,
 * hidden default properties of the notation elements those nodes use, and all connectors of the
 * map's notation. All removals and additions are staged on one database context and written by a
 * single SaveChangesAsync at the end. The block of private properties gives several alternative
 * names to the same injected fields.
 */
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Services.Interfaces;
using WelveLia.Services.ProcessModeling.Map.Inheritance;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Projections.Models;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.ProcessModeling.Map;

public partial class PropertyMaterializerService : IPropertyMaterializerService
{
    // The names the other pieces give the fields of PropertyMaterializerService.cs.
    private PSDatabaseContext context => _db;
    /// <summary>
    /// Each alias only forwards to its field, so every PSDatabaseContext alias here is one and the
    /// same context instance, and the map repository aliases are one repository.
    /// </summary>
    private PSDatabaseContext _psDatabaseContext => _db;
    private PSDatabaseContext _processDbContext => _db;
    private ILogger<PropertyMaterializerService> logger => _logger;
    private IAggregateRepository<MapAggregate> mapAggregateLoader => _mapRepository;
    private Inheritance.IPropertyInheritanceResolver _propertyInheritanceResolver => _inheritanceResolver;
    private PSDatabaseContext dbContext => _db;
    private IHotLayerStore hotLayerStore => _hotLayerStore;
    private IAggregateRepository<MapAggregate> mapRepository => _mapRepository;
    private IAggregateRepository<MapAggregate> aggregateLoader => _mapRepository;
    private IAccessEvaluationService accessEvaluationService => _accessEvaluationService;
    private ISettingsService settingsService => _settingsService;
    private IDynamicPropertyActualizer dynamicPropertyActualizer => _dynamicPropertyActualizer;
    private IPropertyTemplateService propertyTemplateService => _propertyTemplateService;
    private IPropertyInheritanceResolver propertyInheritanceResolver => _inheritanceResolver;
    private IObjectInstanceValueProvider objectResolver => _objectInstanceValueProvider;
    private IObjectInstanceValueProvider objectInstanceValues => _objectInstanceValueProvider;

    /// <summary>
    /// The method takes no lock and does not check that the version exists; it trusts the caller
    /// for the map, level, version number and branch.
    /// </summary>
    public async Task SnapshotPropertyTemplatesAsync(
        Guid mapId,
        int mapLevel,
        int publishedVersionNumber,
        Guid sourceBranchId,
        CancellationToken ct)
    {
        // Deleting the rows already stored for this map and version makes a rerun replace the
        // snapshot set instead of adding a second copy beside it.
        var existing = await context.PropertyTemplateSnapshots
            .Where(s => s.MapId == mapId && s.PublishedVersionNumber == publishedVersionNumber)
            .ToListAsync(ct);
        // The removal is only staged here and reaches the database in the same SaveChangesAsync
        // call as the new rows.
        context.PropertyTemplateSnapshots.RemoveRange(existing);

        // Compute the set of NodeTemplate IDs actually used by nodes in this map
        var map = await mapAggregateLoader.LoadAsync(mapId, sourceBranchId, long.MaxValue, ct);
        // Distinct keeps one entry per type name, so nodes of types Task, Task and Gateway give
        // [Task, Gateway]; this list feeds the Contains filters of both queries below.
        var mapNodeTypes = map.Nodes.Select(x => x.Type).Distinct().ToList();

        // Load only the NodeTemplates that this map's nodes reference
        var nodeTemplates = await context.NodeTemplates
            .AsNoTracking()
            .Include(nt => nt.NotationElement)
            .Include(nt => nt.Level)
            .Include(nt => nt.PropertyTemplates)
                .ThenInclude(pt => pt.OrgStructureTemplate)
            .Include(nt => nt.PropertyTemplates)
                .ThenInclude(pt => pt.DataSetPropertyTemplate)
                    .ThenInclude(dspt => dspt!.DataSet)
                        .ThenInclude(ds => ds!.Fields)
            .Include(nt => nt.PropertyTemplates)
                .ThenInclude(pt => pt.DataSetPropertyTemplate)
                    .ThenInclude(dspt => dspt!.AdditionalField)
            .Where(nt => map.Notation.ToLower() == nt.NotationElement.Notation.Name.ToLower() 
                      && mapNodeTypes.Contains(nt.NotationElement.Name))
            .Where(nt => nt.Level != null && nt.Level.LevelNumber == mapLevel)
            .AsSplitQuery()
            .ToListAsync(ct);

        // One counter covers all three loops and feeds the total in the log message at the end.
        var snapshotCount = 0;
        // The query above matches the notation name case-insensitively through ToLower, keeps only
        // element names in the map's node types, and drops node templates with no level or a level
        // other than mapLevel.
        foreach (var nodeTemplate in nodeTemplates)
        {
            // Every property template of a matching node template yields a row, with no check
            // against duplicates across node templates.
            foreach (var pt in nodeTemplate.PropertyTemplates)
            {
                // Null Value, Formula and Comment are stored as empty strings; Level cannot be
                // null here because the query filtered out such templates.
                var snapshot = new PropertyTemplateSnapshot
                {
                    Id = Guid.NewGuid(),
                    MapId = mapId,
                    PublishedVersionNumber = publishedVersionNumber,
                    SourceBranchId = sourceBranchId,
                    PropertyTemplateId = pt.Id,
                    Name = pt.Name,
                    DisplayName = pt.DisplayName,
                    TypeId = pt.TypeId,
                    Value = pt.Value ?? "",
                    Formula = pt.Formula ?? "",
                    PropertyGroupId = pt.PropertyGroupId,
                    PropertyTemplateGroupId = pt.PropertyTemplateGroupId,
                    Comment = pt.Comment ?? "",
                    DefaultProperty = pt.DefaultProperty,
                    Visible = pt.Visible,
                    IsRequired = pt.IsRequired,
                    IsMulti = pt.IsMulti,
                    IsInheritance = pt.IsInheritance,
                    Order = pt.Order,
                    Priority = pt.Priority,
                    NotationElementName = nodeTemplate.NotationElement.Name,
                    NodeTemplateId = nodeTemplate.Id,
                    LevelNumber = nodeTemplate.Level?.LevelNumber,
                    OrgStructureTemplate = pt.OrgStructureTemplate != null
                        ? new Shared.DTOs.ProcessModeling.Properties.OrgStructTemplateSnapshot
                        {
                            Id = pt.OrgStructureTemplate.Id,
                            ShowIsAdditionalInfo = pt.OrgStructureTemplate.ShowIsAdditionalInfo,
                            MultiplyValues = pt.OrgStructureTemplate.MultiplyValues
                        }
                        : null,
                    DataSetPropertyTemplate = pt.DataSetPropertyTemplate != null
                        ? CreateDataSetPropertyTemplateSnapshot(pt.DataSetPropertyTemplate)
                        : null,
                    SnapshotCreatedAt = DateTimeOffset.UtcNow,
                };

                // Only staged on the tracked context; no row is written until the save at the end.
                context.PropertyTemplateSnapshots.Add(snapshot);
                snapshotCount++;
            }
        }

        // Build lookup for NodeTemplate property template IDs by notation element name
        var addedIdsByElement = nodeTemplates
            .GroupBy(nt => nt.NotationElement.Name)
            .ToDictionary(
                g => g.Key,
                g => g.SelectMany(nt => nt.PropertyTemplates).Select(pt => pt.Id).ToHashSet());

        // Load the NotationElements used by this map's nodes to catch system properties
        // not covered by any NodeTemplate
        var notationElements = await context.NotationElements
            .AsNoTracking()
            .Include(ne => ne.Notation)
            .Include(ne => ne.PropertyTemplates)
                .ThenInclude(pt => pt.OrgStructureTemplate)
            .Include(ne => ne.PropertyTemplates)
                .ThenInclude(pt => pt.DataSetPropertyTemplate)
                    .ThenInclude(dspt => dspt!.DataSet)
                        .ThenInclude(ds => ds!.Fields)
            .Include(ne => ne.PropertyTemplates)
                .ThenInclude(pt => pt.DataSetPropertyTemplate)
                    .ThenInclude(dspt => dspt!.AdditionalField)
            .Where(ne => ne.Notation.Name.ToLower() == map.Notation.ToLower() 
                      && mapNodeTypes.Contains(ne.Name))
            .AsSplitQuery()
            .ToListAsync(ct);

        // Emit snapshots for system properties (Visible=false, DefaultProperty=true)
        // not already materialized from NodeTemplates
        foreach (var ne in notationElements)
        {
            // When no node template at this level matched the element, the empty set lets all of
            // its qualifying properties through.
            var idsForElement = addedIdsByElement.TryGetValue(ne.Name, out var set) ? set : [];
            // Only properties that are both hidden and marked default are taken from the notation
            // element itself.
            foreach (var pt in ne.PropertyTemplates.Where(pt => !pt.Visible && pt.DefaultProperty))
            {
                // Skipping ids already copied for the same element name avoids a second row; for
                // example, if the Task node template gave ids {5, 7} and Task's hidden defaults
                // are 7 and 9, only 9 is added here.
                if (idsForElement.Contains(pt.Id))
                    continue;

                // NodeTemplateId 0 marks a row that did not come from a node template, and
                // LevelNumber takes mapLevel because there is no node template level to copy.
                var snapshot = new PropertyTemplateSnapshot
                {
                    Id = Guid.NewGuid(),
                    MapId = mapId,
                    PublishedVersionNumber = publishedVersionNumber,
                    SourceBranchId = sourceBranchId,
                    PropertyTemplateId = pt.Id,
                    Name = pt.Name,
                    DisplayName = pt.DisplayName,
                    TypeId = pt.TypeId,
                    Value = pt.Value ?? "",
                    Formula = pt.Formula ?? "",
                    PropertyGroupId = pt.PropertyGroupId,
                    PropertyTemplateGroupId = pt.PropertyTemplateGroupId,
                    Comment = pt.Comment ?? "",
                    DefaultProperty = pt.DefaultProperty,
                    Visible = pt.Visible,
                    IsRequired = pt.IsRequired,
                    IsMulti = pt.IsMulti,
                    IsInheritance = pt.IsInheritance,
                    Order = pt.Order,
                    Priority = pt.Priority,
                    NotationElementName = ne.Name,
                    NodeTemplateId = 0,
                    LevelNumber = mapLevel,
                    OrgStructureTemplate = pt.OrgStructureTemplate != null
                        ? new Shared.DTOs.ProcessModeling.Properties.OrgStructTemplateSnapshot
                        {
                            Id = pt.OrgStructureTemplate.Id,
                            ShowIsAdditionalInfo = pt.OrgStructureTemplate.ShowIsAdditionalInfo,
                            MultiplyValues = pt.OrgStructureTemplate.MultiplyValues
                        }
                        : null,
                    DataSetPropertyTemplate = pt.DataSetPropertyTemplate != null
                        ? CreateDataSetPropertyTemplateSnapshot(pt.DataSetPropertyTemplate)
                        : null,
                    SnapshotCreatedAt = DateTimeOffset.UtcNow,
                };

                // Staged alongside the node-template rows and saved with them.
                context.PropertyTemplateSnapshots.Add(snapshot);
                // These rows are counted together with the node-template rows as the node+system
                // part of the log message.
                snapshotCount++;
            }
        }

        // Connectors are shared across all maps with the same notation + connection type,
        // so always materialize from all connectors for this notation
        var connectors = await context.NotationConnectors
            .AsNoTracking()
            .Include(nc => nc.Notation)
            .Include(nc => nc.PropertyTemplates)
            .Where(nc => nc.Notation.Name.ToLower() == map.Notation.ToLower())
            .AsSplitQuery()
            .ToListAsync(ct);

        // The key pairs template id with connection type, so one template on two connectors of the
        // same type gives one row, while the same template under two connection types gives two.
        var addedConnectorTemplateIds = new HashSet<(int PropertyTemplateId, Shared.Enums.ConnectionType ConnectionType)>();
        // Connectors are not filtered by what the map contains; every connector of the map's
        // notation is included.
        foreach (var connector in connectors)
        {
            // Connectors of a connection type already seen still have their other templates added,
            // because duplicates are checked per template and type.
            foreach (var pt in connector.PropertyTemplates)
            {
                // HashSet.Add returns false when the pair is already present, which both skips the
                // duplicate and records new pairs.
                if (!addedConnectorTemplateIds.Add((pt.Id, connector.ConnectionType)))
                    continue;

                // Connector rows carry no org-structure or data-set snapshot, and the connection
                // type is written into the element name through the enum's string form after the
                // "connector:" prefix.
                var snapshot = new PropertyTemplateSnapshot
                {
                    Id = Guid.NewGuid(),
                    MapId = mapId,
                    PublishedVersionNumber = publishedVersionNumber,
                    SourceBranchId = sourceBranchId,
                    PropertyTemplateId = pt.Id,
                    Name = pt.Name,
                    DisplayName = pt.DisplayName,
                    TypeId = pt.TypeId,
                    Value = pt.Value ?? "",
                    Formula = pt.Formula ?? "",
                    PropertyGroupId = pt.PropertyGroupId,
                    PropertyTemplateGroupId = pt.PropertyTemplateGroupId,
                    Comment = pt.Comment ?? "",
                    DefaultProperty = pt.DefaultProperty,
                    Visible = pt.Visible,
                    IsRequired = pt.IsRequired,
                    IsMulti = pt.IsMulti,
                    IsInheritance = pt.IsInheritance,
                    Order = pt.Order,
                    Priority = pt.Priority,
                    // Encode connection type in the element name
                    NotationElementName = $"connector:{connector.ConnectionType}",
                    NodeTemplateId = 0,
                    LevelNumber = mapLevel,
                    SnapshotCreatedAt = DateTimeOffset.UtcNow,
                };

                // Staged like the others; the dedup set above holds exactly one entry per
                // connector row added.
                context.PropertyTemplateSnapshots.Add(snapshot);
                // Every increment in this loop matches one successful Add to the dedup set, which
                // the log message relies on.
                snapshotCount++;
            }
        }

        // This single call deletes the old rows and inserts all new ones; if it throws, the
        // removals staged above are not applied either.
        await context.SaveChangesAsync(ct);

        // The connector count is the size of the dedup set, which equals the number of connector
        // rows, so the total minus it gives the node and system rows; with 12 rows and 3 set
        // entries the log shows 9 node+system and 3 connector.
        logger.LogDebug(
            "Snapshotted {Count} PropertyTemplate bindings ({NodeCount} node+system, {ConnectorCount} connector) for Map {MapId}, Version {PublishedVersionNumber}",
            snapshotCount, snapshotCount - addedConnectorTemplateIds.Count, addedConnectorTemplateIds.Count, mapId, publishedVersionNumber);
    }
}
