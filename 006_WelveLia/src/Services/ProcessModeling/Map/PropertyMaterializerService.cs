/*
 * Copies the effective property values of a map branch's nodes and connectors into product rows
 * for one published version. When a hot layer holds events not yet written, values come from
 * replaying the map aggregate; otherwise they come from the AnalyticEffectivePropertyValues
 * projection. Node properties then go through dynamic property actualization, and object instance
 * resolutions from the snapshot writer are merged into the same list. Finally the version's
 * existing product rows are deleted and the new ones inserted in a single SaveChanges call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Domain.ProcessModeling.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces;
using WelveLia.Services.ProcessModeling.Map.Inheritance;
using WelveLia.Services.ProcessModeling.Map.ObjectSource;

#nullable disable

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Обеспечивает наличие свойств элементов карты на основе прав доступа и наследования.
/// </summary>
public partial class PropertyMaterializerService : IPropertyMaterializerService
{
    /// <summary>
    /// The database context serves both the projection read and the product write, so the delete
    /// and insert share its change tracker.
    /// </summary>
    private readonly PSDatabaseContext _db;
    private readonly ILogger<PropertyMaterializerService> _logger;
    private readonly IAggregateRepository<MapAggregate> _mapRepository;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly ISettingsService _settingsService;
    private readonly IDynamicPropertyActualizer _dynamicPropertyActualizer;
    private readonly IPropertyInheritanceResolver _inheritanceResolver;
    private readonly IObjectInstanceValueProvider _objectInstanceValueProvider;
    private readonly IObjectInstanceSnapshotWriter _objectInstanceSnapshotWriter;
    private readonly IPropertyTemplateService _propertyTemplateService;
    private readonly IPropertyTemplateAccessResolver _propertyTemplateAccessResolver;
    /// <summary>
    /// Optional dependency: when it is null, the pending-events check is skipped and the projection
    /// path is always taken.
    /// </summary>
    private readonly IHotLayerStore _hotLayerStore;

    public PropertyMaterializerService(
        PSDatabaseContext db,
        ILogger<PropertyMaterializerService> logger,
        IAggregateRepository<MapAggregate> mapRepository,
        IAccessEvaluationService accessEvaluationService,
        ISettingsService settingsService,
        IDynamicPropertyActualizer dynamicPropertyActualizer,
        IPropertyInheritanceResolver inheritanceResolver,
        IObjectInstanceValueProvider objectInstanceValueProvider,
        IObjectInstanceSnapshotWriter objectInstanceSnapshotWriter,
        IPropertyTemplateService propertyTemplateService,
        IPropertyTemplateAccessResolver propertyTemplateAccessResolver,
        IHotLayerStore hotLayerStore = null)
    {
        _db = db;
        _logger = logger;
        _mapRepository = mapRepository;
        _accessEvaluationService = accessEvaluationService;
        _settingsService = settingsService;
        _dynamicPropertyActualizer = dynamicPropertyActualizer;
        _inheritanceResolver = inheritanceResolver;
        _objectInstanceValueProvider = objectInstanceValueProvider;
        _objectInstanceSnapshotWriter = objectInstanceSnapshotWriter;
        _propertyTemplateService = propertyTemplateService;
        _propertyTemplateAccessResolver = propertyTemplateAccessResolver;
        _hotLayerStore = hotLayerStore;
    }

    /// <summary>
    /// Builds and stores the product snapshot for mapId at publishedVersionNumber from
    /// sourceBranchId; rerunning for the same version replaces the earlier rows.
    /// </summary>
    public async Task SnapshotToProductAsync(
        Guid mapId,
        int publishedVersionNumber,
        Guid sourceBranchId,
        CancellationToken ct)
    {
        // Snapshot читает AnalyticEffectivePropertyValues — проекцию со свойствами узлов и коннекторов.
        //
        // Если активен Hot Layer и в нём есть ещё не записанные события — читаем состояние
        // напрямую из агрегата, чтобы не терять данные.
        var hasPendingEvents = _hotLayerStore is not null
            && await _hotLayerStore.HasEventsAsync(mapId, sourceBranchId, ct);

        // Assigned in both branches below, so later steps see one list whichever source was
        // chosen.
        List<ProductPropertyValue> valuesToInsert;

        if (hasPendingEvents)
        {
            // Hot Layer путь: читаем агрегат (replay events) вместо проекции.
            _logger.LogInformation(
                "Hot Layer has pending events for Map {MapId}, Branch {BranchId}. " +
                "Loading from aggregate for product snapshot.",
                mapId, sourceBranchId);

            // long.MaxValue is passed as the third argument, so any version limit it stands for is
            // never reached.
            var aggregate = await _mapRepository.LoadAsync(mapId, sourceBranchId, long.MaxValue, ct);
            if (aggregate is null)
            {
                _logger.LogWarning(
                    "MapAggregate not found for Map {MapId}, Branch {BranchId}. Skipping product snapshot.",
                    mapId, sourceBranchId);
                // Returning here skips the instance snapshot writer and leaves any existing
                // product rows for this version unchanged.
                return;
            }

            // One timestamp is shared by every row built from the aggregate in this pass.
            var now = DateTimeOffset.UtcNow;
            valuesToInsert = [];

            foreach (var node in aggregate.Nodes)
            {
                // A node whose Properties is null or empty produces no row; a node with three
                // properties produces one row holding all three.
                var nodeProps = node.Properties
                    ?.Cast<PropertyStateBase>()
                    .ToList();
                if (nodeProps is not null && nodeProps.Count > 0)
                {
                    valuesToInsert.Add(new ProductPropertyValue
                    {
                        Id = Guid.NewGuid(),
                        MapId = mapId,
                        PublishedVersionNumber = publishedVersionNumber,
                        ElementId = node.NodeId,
                        ElementType = PropertyElementType.Node,
                        Properties = nodeProps,
                        LastEvaluatedAt = now,
                        SourceInfo = "Snapshot from aggregate (Hot Layer pending)"
                    });
                }
            }

            // Связки (коннекторы) со свойствами также попадают в снимок.
            foreach (var connector in aggregate.Connectors.Where(c => c.Properties?.Count > 0))
            {
                // The Where filter drops connectors whose Properties is null, because null?.Count
                // > 0 evaluates to false, as well as those with zero entries.
                valuesToInsert.Add(new ProductPropertyValue
                {
                    Id = Guid.NewGuid(),
                    MapId = mapId,
                    PublishedVersionNumber = publishedVersionNumber,
                    ElementId = connector.ConnectorId,
                    ElementType = PropertyElementType.Connector,
                    Properties = connector.Properties.Cast<PropertyStateBase>().ToList(),
                    LastEvaluatedAt = now,
                    SourceInfo = "Snapshot from aggregate (Hot Layer pending)"
                });
            }
        }
        else
        {
            // Read without tracking, since these rows are only copied and never saved back.
            var effectiveValues = await _db.AnalyticEffectivePropertyValues
                .AsNoTracking()
                .Where(v => v.MapId == mapId && v.BranchId == sourceBranchId)
                .ToListAsync(ct);

            // An empty projection only logs a warning; the method continues, so instance
            // resolutions can still produce rows.
            if (effectiveValues.Count == 0)
            {
                _logger.LogWarning(
                    "AnalyticEffectivePropertyValues is empty for Map {MapId}, Branch {BranchId}. " +
                    "Properties will be restored from Event Store on-demand.",
                    mapId, sourceBranchId);
            }

            // Each projection row maps to exactly one product row with a fresh Id, keeping its own
            // LastUpdatedAt and SourceInfo instead of a shared timestamp.
            valuesToInsert = effectiveValues.Select(a => new ProductPropertyValue
            {
                Id = Guid.NewGuid(),
                MapId = a.MapId,
                PublishedVersionNumber = publishedVersionNumber,
                ElementId = a.ElementId,
                ElementType = a.ElementType,
                Properties = a.Properties,
                LastEvaluatedAt = a.LastUpdatedAt,
                SourceInfo = a.SourceInfo
            }).ToList();
        }

        // Only NodePropertyState items from node rows are collected, so connector properties are
        // never passed to actualization.
        var nodeProperties = valuesToInsert
            .Where(v => v.ElementType == PropertyElementType.Node)
            .SelectMany(v => v.Properties.OfType<NodePropertyState>())
            .ToList();

        if (nodeProperties.Count > 0)
        {
            // Runs after both source paths, so aggregate and projection values are handled the
            // same way before being saved.
            await ActualizeDynamicPropertyData(nodeProperties, mapId, sourceBranchId, ct);
        }

        // Снимок объектов экземпляров объединяется с собранными значениями.
        var instanceResolutions = await _objectInstanceSnapshotWriter.WriteAsync(
            mapId, publishedVersionNumber, sourceBranchId, ct);
        // Merge receives valuesToInsert itself, which is why the empty check below comes after it
        // rather than before.
        if (instanceResolutions.Count > 0)
        {
            ObjectInstanceProductValues.Merge(
                valuesToInsert,
                instanceResolutions,
                mapId,
                publishedVersionNumber,
                DateTimeOffset.UtcNow);
        }

        // Bailing out before the delete keeps the previous snapshot for this version intact,
        // although the instance snapshot writer has already run.
        if (valuesToInsert.Count == 0)
        {
            _logger.LogWarning(
                "No properties found for Map {MapId}, Branch {BranchId}. Skipping product snapshot.",
                mapId, sourceBranchId);
            return;
        }

        _logger.LogInformation(
            "Creating Product snapshot from {Count} entries for Map {MapId}, Version {PublishedVersionNumber}",
            valuesToInsert.Count, mapId, publishedVersionNumber);

        // Loaded with tracking on purpose, so RemoveRange can mark these entities for deletion.
        var existing = await _db.ProductPropertyValues
            .Where(v => v.MapId == mapId && v.PublishedVersionNumber == publishedVersionNumber)
            .ToListAsync(ct);

        // Removal and insertion are staged together; for example, running twice with 5 values
        // leaves 5 rows, not 10.
        _db.ProductPropertyValues.RemoveRange(existing);
        _db.ProductPropertyValues.AddRange(valuesToInsert);

        // A single SaveChanges call commits both the removal of the old rows and the insertion of
        // the new ones.
        await _db.SaveChangesAsync(ct);

        // The count logged is the final list size after the instance merge, not the raw number of
        // projection or aggregate rows.
        _logger.LogInformation(
            "Successfully created Product snapshot with {Count} property values for Map {MapId}, Version {PublishedVersionNumber}",
            valuesToInsert.Count, mapId, publishedVersionNumber);
    }
}
