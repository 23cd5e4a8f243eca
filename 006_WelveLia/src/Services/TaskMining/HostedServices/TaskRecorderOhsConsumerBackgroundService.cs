/*
 * Keeps task recorders and working programs in step with organizational structure tables by
 * consuming OhsUpdatedEvent messages from a channel. ExecuteAsync sends each event to a handler
 * chosen by its type. Each handler opens its own DI scope. Entry events also load the org
 * structure, to tell which of the three ordered main datasets (department, position, employee) was
 * touched. Updates to a main dataset pass the first row's id and value, plus any old id, to
 * per-table update calls. Updates to other datasets break recorder links found through
 * relationship paths. Deletions unlink by the first record key, and an org structure deletion
 * calls the link-breaking and unlink-all methods with no keys.
 */
using System.Threading.Channels;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Domain.TaskRecorder.Events;
using WelveLia.Localization;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining.HostedServices;

public partial class TaskRecorderOhsConsumerBackgroundService : BackgroundService
{
    /// <summary>
    /// This is the root provider, not a scope; each handler creates its own scope from it to
    /// resolve the services it needs.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// This is the single source of events; ExecuteAsync reads it until cancellation or until the
    /// channel completes.
    /// </summary>
    private readonly ChannelReader<OhsUpdatedEvent> _channelReader;

    private readonly ILogger<TaskRecorderOhsConsumerBackgroundService> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public TaskRecorderOhsConsumerBackgroundService(IServiceProvider serviceProvider,
    ChannelReader<OhsUpdatedEvent> channelReader, ILogger<TaskRecorderOhsConsumerBackgroundService> logger, IStringLocalizer<SharedResource> localizer)
    {
        _serviceProvider = serviceProvider;
        _channelReader = channelReader;
        _logger = logger;
        _localizer = localizer;
    }

    protected override async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        try
        {
            // ReadAllAsync ends when the channel is completed and drained. Cancellation throws out
            // of the enumeration into the outer catch, which logs it as an error and ends
            // ExecuteAsync.
            await foreach (var taskRecorderOhsUpdatedEvent in _channelReader.ReadAllAsync(cancellationToken))
            {
                // A failing handler, including the validation exceptions thrown below, is logged
                // with the event's dataset id, and the loop moves on to the next event.
                try
                {
                    // Event types not listed here fall through the switch and are dropped without
                    // logging.
                    switch (taskRecorderOhsUpdatedEvent.OhsEventType)
                    {
                        case OhsEventType.OhsEntryUpdated:
                            await ProcessTaskRecorderOhsUpdatedEventAsync(taskRecorderOhsUpdatedEvent, cancellationToken);
                        break;
                        case OhsEventType.OhsEntryDeleted:
                            await ProcessTaskRecorderOhsEntryDeletedEventAsync(taskRecorderOhsUpdatedEvent, cancellationToken);
                            break;
                        case OhsEventType.OrgStructureDeleted:
                            await ProcessOrgStructureDeletedEventAsync(taskRecorderOhsUpdatedEvent, cancellationToken);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing event for dataset {DatasetId}. {Message}",
                    taskRecorderOhsUpdatedEvent.DatasetId, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while processing the background task.");
        }
    }

    private async Task ProcessTaskRecorderOhsUpdatedEventAsync(OhsUpdatedEvent taskRecorderOhsUpdatedEvent, CancellationToken cancellationToken)
    {
        // The scope and everything resolved from it are disposed when the handler returns, so
        // nothing is held between events.
        using var scope = _serviceProvider.CreateScope();
        var orgStrService = scope.ServiceProvider.GetRequiredService<IOrgStructureService>();
        var workingProgramOhsService = scope.ServiceProvider.GetRequiredService<IWorkingProgramOhsService>();
        var taskRecorderService = scope.ServiceProvider.GetRequiredService<ITaskRecorderService>();

        // Get active organizational structure with related datasets
        var orgStruct = await orgStrService.GetOrgStructureWithDataSetAsync(cancellationToken);
        // Without an org structure the event is dropped with no log entry.
        if (orgStruct == null)
            return;

        // Datasets that are business role related tables
        var additionalDatasetIds = orgStruct.DataSets
            .Where(ds => ds.IsBusinessRoleRelatedTable)
            .Select(ds => ds.Id)
            .ToArray();

        if (additionalDatasetIds.Contains(taskRecorderOhsUpdatedEvent.DatasetId))
        {
            _logger.LogInformation("Business role datasets updates are not processed for Task Recorder", taskRecorderOhsUpdatedEvent.DatasetId);
            return;
        }

        // Get main dataset IDs (Department, Position, Employee)
        var mainDatasetIds = orgStruct.GetOrderedMainDataSets()
            .Select(ds => ds.Id)
            .ToArray();

        // The branches below index positions 0 to 2 directly, so any other count is rejected;
        // ExecuteAsync catches and logs the exception.
        if (mainDatasetIds.Length != 3)
        {
            throw new Exception("Wrong number of OHS tables");
        }

        // The meaning of each id depends entirely on the order GetOrderedMainDataSets returns.
        var tableDepartmentId = mainDatasetIds[0];
        var tablePositionsId = mainDatasetIds[1];
        var tableEmployeesId = mainDatasetIds[2];

        var dataset = orgStruct.DataSets.FirstOrDefault(ds => ds.Id == taskRecorderOhsUpdatedEvent.DatasetId);

        // Any dataset that is not one of the three main ones goes to the additional-dataset path.
        // Business role tables never reach this point, because they return above.
        if (taskRecorderOhsUpdatedEvent.DatasetId == tableDepartmentId)// department
        {
            await ProcessDepartmentUpdate(taskRecorderOhsUpdatedEvent, workingProgramOhsService, taskRecorderService, dataset!);
        }
        else if (taskRecorderOhsUpdatedEvent.DatasetId == tablePositionsId) // position
        {
            await ProcessPositionUpdate(taskRecorderOhsUpdatedEvent, taskRecorderService, dataset!);
        }
        else if (taskRecorderOhsUpdatedEvent.DatasetId == tableEmployeesId) // employee
        {
            await ProcessEmployeeUpdate(taskRecorderOhsUpdatedEvent, taskRecorderService, dataset!);
        }
        else
        {
            await ProcessAdditionalDatasetUpdate(taskRecorderOhsUpdatedEvent, orgStruct, mainDatasetIds, workingProgramOhsService, taskRecorderService, dataset!);
        }

        // This is logged only when the chosen handler completed without throwing.
        _logger.LogInformation("Successfully processed event for dataset {DatasetId}", taskRecorderOhsUpdatedEvent.DatasetId);
    }

    private async Task ProcessDepartmentUpdate(OhsUpdatedEvent trOhsUpdatedEvent,
    IWorkingProgramOhsService workingProgramOhsService, ITaskRecorderService taskRecorderService,
    DataSet dataset)
    {
        // oldId stays null when the event carries no old keys or the first old-key row is empty.
        string? oldId = null;

        if (trOhsUpdatedEvent.RowsData == null || trOhsUpdatedEvent.RowsData.Count == 0)
        {
            throw new Exception("OHS rows data is empty.");
        }

        // Only the first row is used; any further rows are ignored.
        var dataRow = trOhsUpdatedEvent.RowsData[0];

        // Values become strings. JSON strings are unquoted, other JSON kinds keep their raw text,
        // and non-JSON values go through Convert.ToString. Example: the row {"Id": 17, "Name":
        // "Sales"} gives ["17", "Sales"], so rowId is "17" and newRowValue is "Sales".
        var parsedValues = ParseFieldValues<object>(dataRow);
        if (parsedValues.Count < 2)
        {
            throw new Exception("Wrong dataset fields amount");
        }

        string rowId = parsedValues[0];
        string newRowValue = parsedValues[1];

        if (trOhsUpdatedEvent.OldPrimaryKeys?.Count > 0)
        {
            // The first value of the first old-key row is taken as the previous row id, e.g.
            // {"Id": "12"} gives oldId "12".
            var primaryKeys = ParseFieldValues<string>(trOhsUpdatedEvent.OldPrimaryKeys[0]);

            if (primaryKeys.Count > 0)
            {
                oldId = primaryKeys[0];
            }
        }

        // Programs are updated before recorders. If the first call throws, recorders are left
        // untouched and the error reaches the per-event log.
        await workingProgramOhsService.UpdateProgramsOhsDepartmentAsync(rowId, newRowValue, trOhsUpdatedEvent.UserId, oldId);
        await taskRecorderService.UpdateRecordersOhsDepartmentAsync(rowId, newRowValue, trOhsUpdatedEvent.UserId, oldId);
    }

    /// <summary>
    /// Uses the same parsing as ProcessDepartmentUpdate, but only recorder position links are
    /// updated; working programs are not touched.
    /// </summary>
    private async Task ProcessPositionUpdate(OhsUpdatedEvent trOhsUpdatedEvent,
    ITaskRecorderService taskRecorderService, DataSet dataset)
    {
        string? oldId = null;

        if (trOhsUpdatedEvent.RowsData == null || trOhsUpdatedEvent.RowsData.Count == 0)
        {
            throw new Exception("OHS rows data is empty.");
        }

        var dataRow = trOhsUpdatedEvent.RowsData[0];

        var parsedValues = ParseFieldValues<object>(dataRow);
        if (parsedValues.Count < 2)
        {
            throw new Exception("Wrong dataset fields amount");
        }

        string rowId = parsedValues[0];
        string newRowValue = parsedValues[1];

        if (trOhsUpdatedEvent.OldPrimaryKeys?.Count > 0)
        {
            var primaryKeys = ParseFieldValues<string>(trOhsUpdatedEvent.OldPrimaryKeys[0]);

            if (primaryKeys.Count > 0)
            {
                oldId = primaryKeys[0];
            }
        }

        await taskRecorderService.UpdateRecordersOhsPositionAsync(rowId, newRowValue, trOhsUpdatedEvent.UserId, oldId);
    }

    /// <summary>
    /// Mirrors the position handler for the employee table, again touching recorders only.
    /// </summary>
    private async Task ProcessEmployeeUpdate(OhsUpdatedEvent trOhsUpdatedEvent,
    ITaskRecorderService taskRecorderService, DataSet dataset)
    {
        string? oldId = null;

        if (trOhsUpdatedEvent.RowsData == null || trOhsUpdatedEvent.RowsData.Count == 0)
        {
            throw new Exception("OHS rows data is empty.");
        }

        var dataRow = trOhsUpdatedEvent.RowsData[0];

        var parsedValues = ParseFieldValues<object>(dataRow);
        if (parsedValues.Count < 2)
        {
            throw new Exception("Wrong dataset fields amount");
        }

        string rowId = parsedValues[0];
        string newRowValue = parsedValues[1];

        if (trOhsUpdatedEvent.OldPrimaryKeys?.Count > 0)
        {
            var primaryKeys = ParseFieldValues<string>(trOhsUpdatedEvent.OldPrimaryKeys[0]);

            if (primaryKeys.Count > 0)
            {
                oldId = primaryKeys[0];
            }
        }

        await taskRecorderService.UpdateRecordersOhsEmployeeAsync(rowId, newRowValue, trOhsUpdatedEvent.UserId, oldId);
    }

    /// <summary>
    /// For each main dataset, finds the foreign-key value that the changed row of a related table
    /// held before the update. Those old values are passed to BreakRecordersLinkToOhs; working
    /// programs are not touched.
    /// </summary>
    private async Task ProcessAdditionalDatasetUpdate(OhsUpdatedEvent trOhsUpdatedEvent, OrganizationalStructure orgStruct, Guid[] mainDatasetIds,
    IWorkingProgramOhsService workingProgramOhsService, ITaskRecorderService taskRecorderService,
    DataSet dataset)
    {
        var relDatasetId = trOhsUpdatedEvent.DatasetId;
        // Find path from added dataset to each main dataset and get FK fields
        var oldPrimaryKeysByMainDataset = new Dictionary<Guid, string?>();

        // With no old keys there is nothing to match, so no link is broken.
        if (trOhsUpdatedEvent.OldPrimaryKeys == null || trOhsUpdatedEvent.OldPrimaryKeys.Count == 0)
        {
            return;
        }

        var oldData = trOhsUpdatedEvent.OldPrimaryKeys[0];
        var newData = trOhsUpdatedEvent.RowsData[0];

        var oldPrimaryKeys = trOhsUpdatedEvent.OldPrimaryKeys[0].ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        var newPrimaryKeys = trOhsUpdatedEvent.RowsData[0].ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value is JsonElement jsonEl ? jsonEl.GetRawText().Trim('"') : kvp.Value?.ToString());

        foreach (var mainDatasetId in mainDatasetIds)
        {
            // The path runs from the main dataset to the related one. An empty list means the main
            // dataset cannot be reached, so its slot stays null.
            var path = orgStruct.FindShortestPathWithDetails(mainDatasetId, relDatasetId);

            if (path.Count == 0)
            {
                continue;
            }

            // Find the first relationship whose parent is the main dataset
            var lastRelationship = path
                .Select(p => p.Relationship)
                .Where(r => r.ParentDataSetId == mainDatasetId)
                .FirstOrDefault();

            // A path can exist without any step whose parent is this main dataset. Such a main
            // dataset is skipped and only logged at debug level.
            if (lastRelationship == null)
            {
                _logger.LogDebug("No relationship found from additional dataset {RelDatasetId} to main dataset {MainDatasetId}",
                    relDatasetId, mainDatasetId);
                continue;
            }

            // Get first field from ChildFields (just name)
            var firstChildField = lastRelationship.ChildFields.FirstOrDefault();

            if (firstChildField != null)
            {
                // Use Alias if available, otherwise use Name
                string fieldName = firstChildField.Alias ?? firstChildField.Name;

                // Get value from OldPrimaryKeys
                if (oldPrimaryKeys.TryGetValue(fieldName, out string? oldValue))
                {
                    // The lookup uses the default case-sensitive key comparison, and a missing key
                    // leaves the slot null. Example: if the relationship's first child field is
                    // "DepartmentId" and the old keys hold {"DepartmentId": "17"}, the department
                    // slot gets "17".
                    oldPrimaryKeysByMainDataset[mainDatasetId] = oldValue;
                }
            }
        }

        // Extract model values based on tableDepartmentId, tablePositionsId, tableEmployeesId
        // Only populate relative FKs (for main dataset from orgStruct.Dataset) and leave others null
        var oldFkArray = mainDatasetIds.Select(dsId =>
            oldPrimaryKeysByMainDataset.TryGetValue(dsId, out string? oldValue) ? oldValue : null).ToArray();

        // The slots follow the order of mainDatasetIds. So if only the department resolved to
        // "17", the call becomes BreakRecordersLinkToOhs(userId, "17", null, null).
        string? oldDepFk = oldFkArray[0];
        string? oldPosFk = oldFkArray[1];
        string? oldEmpFk = oldFkArray[2];

        await taskRecorderService.BreakRecordersLinkToOhs(trOhsUpdatedEvent.UserId, oldDepFk, oldPosFk, oldEmpFk);
    }

    private async Task ProcessTaskRecorderOhsEntryDeletedEventAsync(OhsUpdatedEvent taskRecorderOhsEntryDeletedEvent, CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var orgStrService = scope.ServiceProvider.GetRequiredService<IOrgStructureService>();
        var workingProgramOhsService = scope.ServiceProvider.GetRequiredService<IWorkingProgramOhsService>();
        var taskRecorderService = scope.ServiceProvider.GetRequiredService<ITaskRecorderService>();

        var orgStruct = await orgStrService.GetOrgStructureWithDataSetAsync(ct);
        if (orgStruct == null)
            return;

        var mainDatasets = orgStruct.GetOrderedMainDataSets();
        if (mainDatasets.Length != 3)
        {
            throw new Exception("Wrong number of OHS tables");
        }

        var tableDepartmentId = mainDatasets[0].Id;
        var tablePositionsId = mainDatasets[1].Id;
        var tableEmployeesId = mainDatasets[2].Id;

        var dataset = orgStruct.DataSets.FirstOrDefault(ds => ds.Id == taskRecorderOhsEntryDeletedEvent.DatasetId);
        // Unknown dataset ids are dropped without logging. Unlike the update handler,
        // business-role tables are not filtered here. Any dataset other than the three main ones
        // gets no unlink call but is still logged as processed.
        if (dataset == null)
        {
            return;
        }

        var datasetFields = dataset.Fields.ToDictionary(
            f => f.Name,
            f => f.Alias,
            StringComparer.OrdinalIgnoreCase);

        var rowIdList = new List<string>();

        // Only the first entry of RecordIds is read. Its values are collected in dictionary order,
        // and the first one is taken as the deleted row id, e.g. {"Id": "42"} gives "42".
        var oldPrimaryKeys = taskRecorderOhsEntryDeletedEvent.RecordIds[0];

        foreach (var oldPk in oldPrimaryKeys.Keys)
        {
            var keyStr = oldPrimaryKeys[oldPk];
            rowIdList.Add(keyStr);
        }

        var rowId = rowIdList[0];

        if (taskRecorderOhsEntryDeletedEvent.DatasetId == tableDepartmentId) // department
        {
            // Department deletions unlink working programs first, then recorders; positions and
            // employees unlink recorders only.
            await workingProgramOhsService.UnlinkProgramsFromOhsDepartmentByIdAsync(rowId, taskRecorderOhsEntryDeletedEvent.UserId);
            await taskRecorderService.UnlinkRecordersFromOhsDepartmentByIdAsync(rowId, taskRecorderOhsEntryDeletedEvent.UserId);
        }
        else if (taskRecorderOhsEntryDeletedEvent.DatasetId == tablePositionsId) // position
        {
            await taskRecorderService.UnlinkRecordersFromOhsPositionByIdAsync(rowId, taskRecorderOhsEntryDeletedEvent.UserId);
        }
        else if (taskRecorderOhsEntryDeletedEvent.DatasetId == tableEmployeesId) // employee
        {
            await taskRecorderService.UnlinkRecordersFromOhsEmployeeByIdAsync(rowId, taskRecorderOhsEntryDeletedEvent.UserId);
        }

        _logger.LogInformation("Successfully processed event for dataset {DatasetId}", taskRecorderOhsEntryDeletedEvent.DatasetId);
    }

    /// <summary>
    /// Needs no org structure: null keys are passed for all three tables, then all programs are
    /// unlinked. Recorders are handled before programs.
    /// </summary>
    private async Task ProcessOrgStructureDeletedEventAsync(OhsUpdatedEvent taskRecorderOhsEvent, CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var workingProgramOhsService = scope.ServiceProvider.GetRequiredService<IWorkingProgramOhsService>();
        var taskRecorderService = scope.ServiceProvider.GetRequiredService<ITaskRecorderService>();

        await taskRecorderService.BreakRecordersLinkToOhs(taskRecorderOhsEvent.UserId, null, null, null);
        await workingProgramOhsService.UnlinkAllProgramsFromOhs(taskRecorderOhsEvent.UserId);

        _logger.LogInformation("Successfully processed OHS deleted event");
    }

    /// <summary>Field values of a row in column order, as strings (JSON strings unquoted).</summary>
    private static List<string> ParseFieldValues<T>(Dictionary<string, T> row) =>
        row.Values.Select(value => value is JsonElement { ValueKind: JsonValueKind.String } element
            ? element.GetString()!
            : value is JsonElement other ? other.GetRawText() : Convert.ToString(value)!).ToList();
}
