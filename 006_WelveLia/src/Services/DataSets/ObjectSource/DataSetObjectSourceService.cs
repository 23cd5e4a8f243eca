/*
 * Reads and saves a dataset's object-source configuration. That configuration is the set of
 * notation/element pairs tied to the dataset, an enabled flag, and property-to-field mappings.
 * Each dataset entry point loads the dataset and runs the access check before doing anything else.
 * It then branches on IsSystemManaged: system-managed datasets get their pairs from the
 * availability service rather than from stored rows. Saving runs three guards first: the last-pair
 * rule, the validator, and a check that removed pairs have no map instances. After the guards
 * pass, a transaction rewrites the stored rows, and a security audit record then compares the old
 * state with the new. Instance counts come from a raw PostgreSQL query over JSONB map nodes and
 * feed both the read view and the removal guard.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Npgsql;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.DTOs.DataSets.ObjectSource;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.DataSets.ObjectSource;

/// <summary>
/// Service implementation for configuring dataset object-source pairs.
/// </summary>
public class DataSetObjectSourceService : IDataSetObjectSourceService, IScopedService
{
    /// <summary>
    /// Edit key for the business structure module; for system-managed datasets, holding it is what
    /// grants the edit right.
    /// </summary>
    private static readonly string PermissionToEditBusinessStructure =
        PermissionKeysHelper.GenerateKey(AccessRulesConstants.PermissionsKeys
            .ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey);

    /// <summary>
    /// View key for the business structure module; without it, every request for a system-managed
    /// dataset is denied.
    /// </summary>
    private static readonly string PermissionToViewBusinessStructure =
        PermissionKeysHelper.GenerateKey(AccessRulesConstants.PermissionsKeys
            .ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey);

    private readonly PSDatabaseContext _dbContext;
    private readonly IValidator<ObjectSourceValidationContext> _configurationValidator;
    private readonly IAccessEvaluationService _accessEvaluationService;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly IObjectSourcePropertyService _propertyService;
    /// <summary>
    /// Supplies the available element ids per notation, the org-structure switch and the
    /// system-managed candidates. Several methods here call it again within one request, and this
    /// class keeps no cache of the results.
    /// </summary>
    private readonly IObjectSourceAvailability _availability;
    private readonly IStringLocalizer<SharedResource> _localizer;

    /// <summary>
    /// Initializes a new instance of the <see cref="DataSetObjectSourceService"/> class.
    /// </summary>
    /// <param name="dbContext">Database context.</param>
    /// <param name="configurationValidator">Validator for the save operation.</param>
    /// <param name="accessEvaluationService">Access evaluation service.</param>
    /// <param name="securityAuditService">Security audit service.</param>
    /// <param name="propertyService">Object source property service.</param>
    /// <param name="availability">Availability of the system-managed business structure source.</param>
    /// <param name="localizer">Localization resource.</param>
    public DataSetObjectSourceService(
        PSDatabaseContext dbContext,
        IValidator<ObjectSourceValidationContext> configurationValidator,
        IAccessEvaluationService accessEvaluationService,
        ISecurityAuditService securityAuditService,
        IObjectSourcePropertyService propertyService,
        IObjectSourceAvailability availability,
        IStringLocalizer<SharedResource> localizer)
    {
        _dbContext = dbContext;
        _configurationValidator = configurationValidator;
        _accessEvaluationService = accessEvaluationService;
        _securityAuditService = securityAuditService;
        _propertyService = propertyService;
        _availability = availability;
        _localizer = localizer;
    }

    /// <inheritdoc />
    public async Task<ObjectSourceConfigurationDto> GetConfigurationAsync(
        Guid dataSetId,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        // The access check runs before any source data is loaded; it throws when the user cannot
        // view the dataset and returns whether they can edit.
        var dataSet = await GetDataSetOrThrowAsync(dataSetId, cancellationToken);
        var hasEditRight = await EnsureAccessAndResolveEditRightAsync(dataSet, user, cancellationToken);
        var systemManaged = IsSystemManaged(dataSet);
        var persistedSource = await LoadSourceWithPairsAsync(dataSetId, cancellationToken);
        var availableElementIds = await _availability.GetAvailableElementIdsByNotationIdAsync(cancellationToken);
        var saved = persistedSource?.NotationElements ?? [];
        // The JSONB scan is skipped when nothing could match: a dataset that is not system-managed
        // and has no saved pairs gets the empty counts object instead.
        var instanceCounts = systemManaged || saved.Count > 0
            ? await CountInstancesByPairAsync(dataSetId, cancellationToken)
            : ObjectSourceInstanceCounts.Empty;
        // System-managed datasets ignore stored pairs and derive them from candidates. Other
        // datasets map each saved pair, using empty strings for missing names, a not-actual reason
        // checked against the current availability, and whether any map instance uses it.
        var pairs = systemManaged
            ? await GetSystemManagedPairsAsync(dataSet, availableElementIds, instanceCounts, cancellationToken)
            : saved.Select(pair => new ObjectSourceNotationElementDto(
                    pair.NotationId,
                    pair.Notation?.Name ?? string.Empty,
                    pair.NotationElementId,
                    pair.NotationElement?.Name ?? string.Empty,
                    pair.NotationElement?.DisplayName ?? string.Empty,
                    ObjectSourcePairActuality.ResolveNotActualReason(availableElementIds, pair.NotationId,
                        pair.NotationElementId),
                    instanceCounts.HasAny(pair.Notation?.Name, pair.NotationElement?.Name)))
                .ToList();

        // For a system-managed dataset the enabled flag is forced to true; otherwise it is the
        // stored flag, or false when no source row exists yet.
        return new ObjectSourceConfigurationDto(
            dataSetId,
            systemManaged || (persistedSource?.IsEnabled ?? false),
            systemManaged,
            hasEditRight,
            pairs);
    }

    /// <inheritdoc />
    public async Task<ObjectSourcePropertyMappingDto> GetPropertyMappingAsync(
        Guid dataSetId,
        UserDto user,
        IReadOnlyCollection<int>? notationElementIds = null,
        CancellationToken cancellationToken = default)
    {
        var ownerDataSetId = dataSetId;
        var dataSet = await GetDataSetOrThrowAsync(ownerDataSetId, cancellationToken);
        await EnsureAccessAndResolveEditRightAsync(dataSet, user, cancellationToken);

        // This load includes pairs and mappings but not the Notation and NotationElement
        // navigations that LoadSourceWithPairsAsync adds, so pair names are not available on this
        // object.
        var persistedSource = await _dbContext.DataSetObjectSources
            .AsNoTracking()
            .Include(source => source.NotationElements)
            .Include(source => source.PropertyMappings)
            .FirstOrDefaultAsync(source => source.DataSetId == ownerDataSetId, cancellationToken);
        // When nothing is stored, an unsaved source holding only the dataset id is passed on, so
        // properties can still be listed; it is never added to the context.
        var source = persistedSource ?? new DataSetObjectSource { DataSetId = ownerDataSetId };
        // For system-managed datasets the caller's element ids are replaced by those of the
        // derived pairs; otherwise they pass through unchanged, including null.
        var requestedElementIds = IsSystemManaged(dataSet)
            ? await GetSystemManagedElementIdsAsync(dataSet, cancellationToken)
            : notationElementIds;
        var properties = await _propertyService.GetPropertiesAsync(source, user, requestedElementIds, cancellationToken);

        return new ObjectSourcePropertyMappingDto(ownerDataSetId, properties);
    }

    /// <inheritdoc />
    public async Task SaveConfigurationAsync(
        Guid dataSetId,
        SaveObjectSourceDto configuration,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        // Saving needs the edit right; a user who can only view gets AccessValidationException
        // here.
        var dataSet = await GetDataSetOrThrowAsync(dataSetId, cancellationToken);
        if (!await EnsureAccessAndResolveEditRightAsync(dataSet, user, cancellationToken))
            throw new AccessValidationException(_localizer["AccessDenied"]);

        // The previous pairs and mappings are captured as DTOs before any write. The guards, the
        // validator and the audit diff all compare against this snapshot.
        var persistedSource = await LoadSourceWithPairsAsync(dataSetId, cancellationToken);
        var previousPairs = persistedSource?.NotationElements
            .Select(pair => new SaveObjectSourcePairDto(pair.NotationId, pair.NotationElementId))
            .ToList()
            ?? [];
        var previousMappings = persistedSource?.PropertyMappings
            .Select(mapping => new SaveObjectSourcePropertyDto(
                mapping.PropertyTemplateId,
                mapping.IsEnabled,
                mapping.DataSetFieldId))
            .ToList()
            ?? [];
        // Runs before the validator, so an enabled request that would empty a non-empty pair list
        // fails with this conflict first.
        EnsureLastPairIsNotRemoved(configuration, previousPairs);
        var availableElementIds = await _availability.GetAvailableElementIdsByNotationIdAsync(cancellationToken);
        // ValidateAndThrowAsync throws on the first failed validation, so nothing below runs and
        // nothing is written. The context carries the current availability, the previous pairs and
        // the system-managed flag.
        await _configurationValidator.ValidateAndThrowAsync(
            new ObjectSourceValidationContext(
                configuration,
                availableElementIds,
                previousPairs,
                IsSystemManaged(dataSet)),
            cancellationToken);
        // The usage check reads instance counts before the transaction starts, so it looks at map
        // data as it stood before this save.
        await EnsureRemovedPairsAreUnusedAsync(dataSetId, configuration, previousPairs, user, cancellationToken);
        // ExecuteUpdateAsync and ExecuteDeleteAsync run at once, not at SaveChanges. The
        // transaction is what makes them commit or roll back together with the inserts; if an
        // exception occurs before the commit, disposal rolls the transaction back.
        await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
        await ApplyConfigurationAsync(dataSetId, persistedSource?.Id, configuration, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // This is the enabled state before the save: true for system-managed datasets, otherwise
        // the stored flag, or false when there was no source.
        var auditEnabled = IsSystemManaged(dataSet) || (persistedSource?.IsEnabled ?? false);
        // The audit is written after the commit, so a failure while auditing leaves the saved
        // configuration in place.
        await WriteAuditRecordAsync(dataSet, auditEnabled, previousPairs, previousMappings, configuration,
            cancellationToken);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AvailableNotationDto>> GetAvailableNotationElementsAsync(
        CancellationToken cancellationToken = default)
    {
        var availableElementIds = await _availability.GetAvailableElementIdsByNotationIdAsync(cancellationToken);
        // An empty availability map returns early and skips the element query.
        if (availableElementIds.Count == 0)
            return [];

        // Element ids from all notations are flattened into one set for a single Contains query;
        // an id listed twice collapses into one entry.
        var elementIds = availableElementIds.Values.SelectMany(ids => ids).ToHashSet();
        // Elements without a notation are filtered out in the database, which is why the later
        // cast of NotationId to int cannot meet null.
        var elements = await _dbContext.NotationElements
            .AsNoTracking()
            .Where(element =>
                element.NotationId != null &&
                elementIds.Contains(element.Id))
            .Select(element => new
            {
                NotationId = (int)element.NotationId,
                NotationName = element.Notation!.Name,
                element.Id,
                element.Name,
                element.DisplayName,
                element.Type,
                element.SubType
            })
            .ToListAsync(cancellationToken);

        // Results are grouped by notation id and name. Notations are ordered by name and their
        // elements by display name.
        return elements
            .GroupBy(element => new { element.NotationId, element.NotationName })
            .Select(group => new AvailableNotationDto(
                group.Key.NotationId,
                group.Key.NotationName,
                group
                    .Select(element => new AvailableNotationElementDto(
                        element.Id,
                        element.Name,
                        element.DisplayName,
                        element.Type,
                        element.SubType))
                    .OrderBy(element => element.DisplayName)
                    .ToList()))
            .OrderBy(notation => notation.Name)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<ObjectSourceUsageCountDto> GetUsageCountAsync(
        Guid dataSetId,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        var dataSet = await GetDataSetOrThrowAsync(dataSetId, cancellationToken);
        // Besides serving callers directly, this method is reused by
        // EnsureRemovedPairsAreUnusedAsync, so during a save the access check and source load run
        // a second time.
        await EnsureAccessAndResolveEditRightAsync(dataSet, user, cancellationToken);

        var source = await LoadSourceWithPairsAsync(dataSetId, cancellationToken);
        // Only stored pairs are counted here, even for a system-managed dataset whose displayed
        // pairs are derived.
        var pairs = source?.NotationElements ?? [];
        if (pairs.Count == 0)
            return new ObjectSourceUsageCountDto(0, []);

        var instanceCounts = await CountInstancesByPairAsync(dataSetId, cancellationToken);
        // Each pair's count is looked up by notation name and element name, not by ids; a pair
        // whose navigation is missing passes a null name.
        var byPair = pairs.Select(pair => new ObjectSourceUsageByPairDto(
                pair.NotationId,
                pair.NotationElementId,
                instanceCounts.For(pair.Notation?.Name, pair.NotationElement?.Name)))
            .ToList();

        // The total is the sum of the per-pair counts; for example, pairs counted 3 and 0 give a
        // total of 3.
        return new ObjectSourceUsageCountDto(byPair.Sum(pair => pair.Count), byPair);
    }

    /// <summary>
    /// Counts actual child-object instances in actual maps per notation element pair. The scan
    /// is gated on the JSONB source reference and a database string predicate is evaluated
    /// before the structured row key; aggregation is performed by the database.
    /// </summary>
    private async Task<ObjectSourceInstanceCounts> CountInstancesByPairAsync(
        Guid dataSetId,
        CancellationToken cancellationToken)
    {
        // Map nodes are grouped by lowercased notation name and raw node Type. Rows whose branch
        // is a source branch of any published version are left out, as are deleted rows. The
        // containment test keeps only projections with at least one node whose
        // Data.ObjectSourceDataSetId equals the id; the per-node tests then keep nodes with that
        // id, a non-empty ObjectSourceRowKey and a Type. Only the schema names are interpolated;
        // the id is a text parameter compared with the text returned by ->>.
        var sql = $"""
                   SELECT lower(projection."Notation") AS "Notation",
                          node ->> 'Type' AS "ElementName",
                          count(*)::int AS "Count"
                   FROM "{SchemaNames.BusinessKit}"."MapProjections" AS projection
                   CROSS JOIN LATERAL jsonb_array_elements(projection."Nodes") AS node
                   WHERE projection."IsDeleted" = false
                         AND NOT EXISTS (
                             SELECT 1
                             FROM "{SchemaNames.EventStore}"."PublishedVersions" AS version
                             WHERE version."SourceBranchId" = projection."BranchId")
                         AND projection."Nodes" @> jsonb_build_array(
                             jsonb_build_object('Data', jsonb_build_object('ObjectSourceDataSetId', @dataSetId)))
                         AND node -> 'Data' ->> 'ObjectSourceDataSetId' = @dataSetId
                         AND coalesce(node -> 'Data' ->> 'ObjectSourceRowKey', '') <> ''
                         AND node ->> 'Type' IS NOT NULL
                   GROUP BY 1, 2
                   """;

        var rows = await _dbContext.Database
            .SqlQueryRaw<PairInstanceCountRow>(sql, new NpgsqlParameter<string>("dataSetId", dataSetId.ToString()))
            .ToListAsync(cancellationToken);

        // Because of GROUP BY 1, 2, each (lowercased notation, element name) key appears at most
        // once, so ToDictionary does not meet a duplicate key.
        return new ObjectSourceInstanceCounts(
            rows.ToDictionary(row => (row.Notation, row.ElementName), row => row.Count));
    }

    /// <summary>
    /// Result row of the grouped instance-count query.
    /// </summary>
    private sealed record PairInstanceCountRow
    {
        /// <summary>
        /// These property names must match the SQL aliases Notation, ElementName and Count for
        /// SqlQueryRaw to map the columns.
        /// </summary>
        public string Notation { get; init; } = string.Empty;

        public string ElementName { get; init; } = string.Empty;

        public int Count { get; init; }
    }

    /// <summary>
    /// The dataset is loaded untracked; a missing id raises NotFoundException with a localized
    /// message.
    /// </summary>
    private async Task<DataSet> GetDataSetOrThrowAsync(Guid dataSetId, CancellationToken cancellationToken)
    {
        var dataSet = await _dbContext.DataSets
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == dataSetId, cancellationToken);
        if (dataSet == null)
            throw new NotFoundException(_localizer["DataSetNotFound"]);

        return dataSet;
    }

    /// <summary>
    /// Two access models apply. System-managed datasets use the global business structure keys.
    /// Other datasets use the user's role on that dataset id. The method throws when the user has
    /// no view access and otherwise returns whether they may edit.
    /// </summary>
    private async Task<bool> EnsureAccessAndResolveEditRightAsync(
        DataSet dataSet,
        UserDto user,
        CancellationToken cancellationToken)
    {
        if (IsSystemManaged(dataSet))
        {
            // The predicate limits the returned permission keys to the two business structure keys
            // that are tested below.
            var permissionKeys = await _accessEvaluationService.GetPermissions(
                user,
                permission => permission == PermissionToEditBusinessStructure ||
                              permission == PermissionToViewBusinessStructure,
                cancellationToken);
            if (!permissionKeys.Contains(PermissionToViewBusinessStructure))
                throw new AccessValidationException(_localizer["AccessDenied"]);

            return permissionKeys.Contains(PermissionToEditBusinessStructure);
        }

        var operationsOnResources = await _accessEvaluationService.GetOperationsOnResources(
            user,
            AccessRuleResourceType.DataSet,
            [dataSet.Id.ToString()],
            false,
            cancellationToken);
        // A null result, or one that lacks this dataset's id, means the user has no role on the
        // dataset.
        if (operationsOnResources == null ||
            !operationsOnResources.TryGetValue(dataSet.Id.ToString(), out var accessRole))
            throw new AccessValidationException(_localizer["AccessDenied"]);

        // AccessRole is tested with HasFlag, so any role value that carries the Editor flag grants
        // editing.
        return accessRole.HasFlag(AccessRole.Editor);
    }

    /// <summary>
    /// Both conditions are needed. If the org-structure source is switched off, a dataset with an
    /// OrgStructureId is treated as an ordinary one, with stored pairs and per-dataset roles.
    /// </summary>
    private bool IsSystemManaged(DataSet dataSet)
    {
        return dataSet.OrgStructureId != null && _availability.IsOrgStructureSourceEnabled();
    }

    /// <summary>
    /// NotationElements is included twice so that each ThenInclude can load a different navigation,
    /// giving names for the DTOs and for the count lookup. Mappings are included for the save
    /// snapshot.
    /// </summary>
    private Task<DataSetObjectSource?> LoadSourceWithPairsAsync(Guid dataSetId, CancellationToken cancellationToken)
    {
        return _dbContext.DataSetObjectSources
            .AsNoTracking()
            .Include(source => source.NotationElements)
            .ThenInclude(pair => pair.Notation)
            .Include(source => source.NotationElements)
            .ThenInclude(pair => pair.NotationElement)
            .Include(source => source.PropertyMappings)
            .FirstOrDefaultAsync(source => source.DataSetId == dataSetId, cancellationToken);
    }

    /// <summary>
    /// Pair selection depends on the dataset's DisplayOrder together with the candidates, the
    /// availability map and the counts.
    /// </summary>
    private async Task<List<ObjectSourceNotationElementDto>> GetSystemManagedPairsAsync(
        DataSet dataSet,
        IReadOnlyDictionary<int, IReadOnlyCollection<int>> availableElementIds,
        ObjectSourceInstanceCounts instanceCounts,
        CancellationToken cancellationToken)
    {
        var candidates = await _availability.GetEnabledElementCandidatesAsync(cancellationToken);

        return OrgStructureSourcePairs.Select(dataSet.DisplayOrder, candidates, availableElementIds, instanceCounts);
    }

    private async Task<IReadOnlyCollection<int>> GetSystemManagedElementIdsAsync(
        DataSet dataSet,
        CancellationToken cancellationToken)
    {
        var availableElementIds = await _availability.GetAvailableElementIdsByNotationIdAsync(cancellationToken);
        // The empty counts object is passed because only element ids are needed here. Distinct
        // removes an element id that appears in more than one derived pair.
        var pairs = await GetSystemManagedPairsAsync(dataSet, availableElementIds, ObjectSourceInstanceCounts.Empty,
            cancellationToken);

        return pairs.Select(pair => pair.NotationElementId).Distinct().ToList();
    }

    /// <summary>
    /// An enabled save may not reduce a stored pair list to none. A disabled request passes, a
    /// request with pairs passes, and an empty request with no stored pairs passes. An enabled
    /// empty request with two stored pairs throws ConflictException.
    /// </summary>
    private void EnsureLastPairIsNotRemoved(
        SaveObjectSourceDto configuration,
        IReadOnlyCollection<SaveObjectSourcePairDto> existingPairs)
    {
        if (!configuration.IsEnabled || configuration.NotationElements.Count > 0)
            return;
        if (existingPairs.Count == 0)
            return;

        throw new ConflictException(_localizer["ObjectSourceLastPairRemoval"]);
    }

    private async Task EnsureRemovedPairsAreUnusedAsync(
        Guid dataSetId,
        SaveObjectSourceDto configuration,
        IReadOnlyCollection<SaveObjectSourcePairDto> existingPairs,
        UserDto user,
        CancellationToken cancellationToken)
    {
        // A stored pair counts as removed when no requested pair matches it on both ids. For
        // example, stored (1,10) and (1,11) with request (1,10) leaves (1,11) removed.
        var removedPairs = existingPairs
            .Where(existing => configuration.NotationElements.All(requested =>
                requested.NotationId != existing.NotationId ||
                requested.NotationElementId != existing.NotationElementId))
            .ToList();

        if (removedPairs.Count == 0)
            return;

        // If any removed pair still has map instances, say (1,11) with a count of 2, the sum is
        // non-zero and the save is refused.
        var usage = await GetUsageCountAsync(dataSetId, user, cancellationToken);
        var usedByRemovedPairs = usage.ByNotationElement
            .Where(pair => removedPairs.Any(removed =>
                removed.NotationId == pair.NotationId &&
                removed.NotationElementId == pair.NotationElementId))
            .Sum(pair => pair.Count);
        if (usedByRemovedPairs == 0)
            return;

        throw new ConflictException(_localizer["ObjectSourcePairInUse"]);
    }

    /// <summary>
    /// A new source is added through the change tracker. An existing one has its flag updated and
    /// all of its pairs deleted directly, and then every requested pair is re-added with a fresh
    /// id. Pair row ids therefore change on every save.
    /// </summary>
    private async Task ApplyConfigurationAsync(
        Guid dataSetId,
        Guid? sourceId,
        SaveObjectSourceDto configuration,
        CancellationToken cancellationToken)
    {
        // A null sourceId means no row existed; the generated id is then reused for the pair and
        // mapping inserts.
        if (sourceId == null)
        {
            var created = new DataSetObjectSource
            {
                Id = Guid.NewGuid(),
                DataSetId = dataSetId,
                IsEnabled = configuration.IsEnabled
            };
            await _dbContext.DataSetObjectSources.AddAsync(created, cancellationToken);
            sourceId = created.Id;
        }
        else
        {
            // ExecuteUpdateAsync bypasses the change tracker and writes at once, inside the
            // caller's transaction.
            await _dbContext.DataSetObjectSources
                .Where(source => source.Id == sourceId)
                .ExecuteUpdateAsync(setters => setters.SetProperty(
                    source => source.IsEnabled,
                    configuration.IsEnabled), cancellationToken);
            await _dbContext.DataSetObjectSourceNotationElements
                .Where(pair => pair.DataSetObjectSourceId == sourceId)
                .ExecuteDeleteAsync(cancellationToken);
        }

        _dbContext.DataSetObjectSourceNotationElements.AddRange(configuration.NotationElements.Select(pair =>
            new DataSetObjectSourceNotationElement
            {
                Id = Guid.NewGuid(),
                DataSetObjectSourceId = sourceId.Value,
                NotationId = pair.NotationId,
                NotationElementId = pair.NotationElementId
            }));

        // Mappings are staged before SaveChangesAsync so that the pair and mapping inserts go out
        // in one save.
        await ApplyPropertyMappingsAsync(sourceId.Value, configuration.PropertyMappings, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private async Task ApplyPropertyMappingsAsync(
        Guid sourceId,
        IReadOnlyList<SaveObjectSourcePropertyDto>? propertyMappings,
        CancellationToken cancellationToken)
    {
        // Null mappings leave the stored mappings untouched, while an empty list deletes all of
        // them.
        if (propertyMappings is null)
            return;

        await _dbContext.DataSetObjectSourcePropertyMappings
            .Where(mapping => mapping.DataSetObjectSourceId == sourceId)
            .ExecuteDeleteAsync(cancellationToken);

        _dbContext.DataSetObjectSourcePropertyMappings.AddRange(propertyMappings.Select(mapping =>
            new DataSetObjectSourcePropertyMapping
            {
                Id = Guid.NewGuid(),
                DataSetObjectSourceId = sourceId,
                PropertyTemplateId = mapping.PropertyTemplateId,
                DataSetFieldId = mapping.DataSetFieldId,
                IsEnabled = mapping.IsEnabled
            }));
    }

    private async Task WriteAuditRecordAsync(
        DataSet dataSet,
        bool wasEnabled,
        IReadOnlyCollection<SaveObjectSourcePairDto> previousPairs,
        IReadOnlyCollection<SaveObjectSourcePropertyDto> previousMappings,
        SaveObjectSourceDto configuration,
        CancellationToken cancellationToken)
    {
        // The same null rule applies in the audit: null mappings count as unchanged, so the
        // previous mappings stand in for the requested ones.
        var requestedMappings = configuration.PropertyMappings ?? previousMappings;
        var templateIds = previousMappings.Concat(requestedMappings).Select(mapping => mapping.PropertyTemplateId);
        var properties = await LoadAuditPropertiesAsync(templateIds, cancellationToken);
        var mappingChanges = ObjectSourceAudit.DiffMappings(previousMappings, requestedMappings, properties);
        // Pairs are compared as sets using the DTO's equality, so reordering or repeated pairs
        // alone do not count as a change.
        var pairsChanged = !previousPairs.ToHashSet()
            .SetEquals(configuration.NotationElements);
        // No audit record is written when the enabled flag, the pairs and the mappings are all
        // unchanged. For system-managed datasets the previous flag counts as true.
        if (wasEnabled == configuration.IsEnabled && !pairsChanged && mappingChanges.Count == 0)
            return;

        // Column names are loaded for field ids from both the old and the new mappings, so both
        // audit values can name their columns.
        var columnNames =
            await LoadAuditColumnNamesAsync(previousMappings.Concat(requestedMappings).Select(mapping => mapping.DataSetFieldId), cancellationToken);
        var action = ResolveAuditAction(previousPairs, previousMappings, configuration);
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = action,
            ActionResult = AuditOperationResult.Success,
            Resource = "ObjectSource",
            ResourceId = dataSet.Id.ToString(),
            Message = ObjectSourceAudit.BuildMessage(dataSet.Name, configuration.IsEnabled,
                action == LoggableAction.Create, IsSystemManaged(dataSet), previousPairs.Count,
                configuration.NotationElements.Count, pairsChanged, mappingChanges, properties, columnNames),
            PreviousValue = ObjectSourceAudit.ToValue(previousPairs, previousMappings, properties, columnNames),
            CurrentValue =
                ObjectSourceAudit.ToValue(configuration.NotationElements, requestedMappings, properties, columnNames),
            Payload = new
            {
                DataSetName = dataSet.Name,
                IsEnabled = configuration.IsEnabled,
                PropertyMappingChanges = ObjectSourceAudit.ToChangesValue(mappingChanges, properties, columnNames)
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Create is returned only when an enabled save follows a state with no pairs and no mappings.
    /// Disabling, or any earlier pair or mapping, gives Update; for example, enabling with one
    /// earlier mapping is an Update.
    /// </summary>
    private static LoggableAction ResolveAuditAction(
        IReadOnlyCollection<SaveObjectSourcePairDto> previousPairs,
        IReadOnlyCollection<SaveObjectSourcePropertyDto> previousMappings,
        SaveObjectSourceDto configuration)
    {
        if (!configuration.IsEnabled)
            return LoggableAction.Update;
        if (previousPairs.Count != 0 || previousMappings.Count != 0)
            return LoggableAction.Update;

        return LoggableAction.Create;
    }

    /// <summary>
    /// Templates are joined to base types by property type id, so a template with no matching base
    /// type is left out. A template id repeated by several base type matches would make
    /// ToDictionary throw.
    /// </summary>
    private async Task<Dictionary<int, ObjectSourceAudit.PropertyInfo>> LoadAuditPropertiesAsync(
        IEnumerable<int> templateIds,
        CancellationToken cancellationToken)
    {
        var ids = templateIds.ToHashSet();
        var templates = await _dbContext.PropertyTemplates
            .AsNoTracking()
            .Where(template => ids.Contains(template.Id))
            .Join(_dbContext.BaseTypes,
                template => template.TypeId,
                baseType => baseType.PropertyTypeId,
                (template, baseType) => new
                {
                    template.Id,
                    template.DisplayName,
                    template.Name,
                    TypeName = baseType.Name
                })
            .ToListAsync(cancellationToken);

        return templates.ToDictionary(
            template => template.Id,
            template => new ObjectSourceAudit.PropertyInfo(
                string.IsNullOrEmpty(template.DisplayName) ? template.Name : template.DisplayName,
                ObjectSourcePropertyTypeMatrix.IsPropertyTypeSupported(template.TypeName)));
    }

    private async Task<Dictionary<Guid, string>> LoadAuditColumnNamesAsync(
        IEnumerable<Guid?> fieldIds,
        CancellationToken cancellationToken)
    {
        // Null field ids, meaning mappings without a field, are dropped. When none remain, the
        // method returns an empty dictionary without a query. Alias is preferred over Name where
        // it is set.
        var ids = fieldIds.OfType<Guid>().ToHashSet();
        if (ids.Count == 0)
            return [];

        return await _dbContext.DataSetFields
            .AsNoTracking()
            .Where(field => ids.Contains(field.Id))
            .ToDictionaryAsync(field => field.Id, field => string.IsNullOrEmpty(field.Alias) ? field.Name : field.Alias,
                cancellationToken);
    }
}
