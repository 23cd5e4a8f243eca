/*
 * Materializes a catalog demo scenario as a new business process owned by the caller, in a fixed
 * order: the process row and owner grant, then object type definitions, an optional intent map
 * that is created, published and linked, each scenario journal through the manual-upload pipeline,
 * and an optional org structure. Once the process row is saved, a failure in the intent map,
 * journal or org structure stages calls CompensateScenarioAsync with the process id and whatever
 * intent map id is known by then. A failed discovery launch is only logged. Narrative cache
 * invalidation, audit and the response come last.
 */
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Commands.Map;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Telemetry;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.ApiControllers.Ai;

public partial class BusinessProcessesController : ControllerBase
{
    /// <summary>
    /// Создать бизнес-процесс сценарием: материализует bundled-демо in-Studio —
    /// процесс + определения object-типов + карта намерений (если есть в сценарии) +
    /// OCEL-журнал(ы) + оргструктура + discovery + запись TTV-вех и аудита.
    /// Сбой после создания процесса — компенсация снимает созданное.
    /// </summary>
    [HttpPost("from-scenario")]
    [ProducesResponseType(typeof(BusinessProcessCreatedFromScenarioDto), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
    public async Task<IActionResult> CreateFromScenario([FromBody] CreateFromScenarioInput input,
        CancellationToken cancellationToken)
    {
        // An unknown scenario key yields null and a 400 before anything is written.
        var scenario = _demoScenarioCatalog.Find(input.ScenarioKey);
        if (scenario == null)
        {
            return BadRequest(new { error = $"Неизвестный демо-сценарий: {input.ScenarioKey}" });
        }

        // Имя и описание по умолчанию берутся из сценария.
        var baseName = string.IsNullOrWhiteSpace(input.Name)
            ? scenario.Title
            : input.Name.Trim();
        // Unlike the name, a caller-supplied description is kept untrimmed. Only a null or
        // whitespace-only value falls back to the scenario text.
        var description = string.IsNullOrWhiteSpace(input.Description)
            ? scenario.Description
            : input.Description;
        // Omitted DefaultWindowDays becomes 30, and the map version policy is fixed to "WindowEnd"
        // for scenario-created processes.
        var command = new BusinessProcessInput(baseName, description, null,
            input.DefaultWindowDays ?? 30, "WindowEnd");

        // ValidateInput returns an error message or null, and only a non-null result stops the
        // request with a 400.
        var invalid = ValidateInput(command);
        if (invalid != null)
        {
            return BadRequest(new { error = invalid });
        }

        // The caller's id becomes the owner of every record created below: the process, object
        // types, map, journals and org structure.
        var ownerId = new UserDto(User).Id; // сценарий — всегда свой материал
        var record = new BusinessProcess
        {
            Id = Guid.NewGuid(),
            Name = command.Name.Trim(),
            Description = command.Description,
            OwnerUserId = ownerId,
            IntentMapId = null,
            DefaultWindowDays = command.DefaultWindowDays,
            MapVersionPolicy = command.MapVersionPolicy,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        // This snapshot is taken before the insert and the owner grant, so LogChangesAsync can
        // compare it with the state after both have happened.
        var availabilitySnapshot = await _licenseAvailability.CaptureAsync(cancellationToken);
        // No compensation wraps the steps up to the object types save, so a failure there
        // propagates without removing the saved process row.
        _aiDbContext.BusinessProcesses.Add(record);
        await _aiDbContext.SaveChangesAsync(cancellationToken);
        // Creating a process grants its creator the process role of owner.
        await _shareService.GrantBusinessProcessOwner(record.Id, ownerId.ToString(), cancellationToken);
        await _licenseAvailability.LogChangesAsync(availabilitySnapshot, ownerId, cancellationToken);

        // OCEL-типы: object-centric тип каждой сущности сценария — ДО событий,
        // которые на них ссылаются. SourceSystem — "demo".
        var seededAt = DateTime.UtcNow;
        // One definition is added per scenario object type, and all share a single timestamp.
        foreach (var objectType in scenario.ObjectTypes)
        {
            _aiDbContext.ObjectTypeDefinitions.Add(new ObjectTypeDefinition
            {
                Id = Guid.NewGuid(),
                BusinessProcessId = record.Id,
                OwnerUserId = ownerId,
                TypeName = objectType.TypeName,
                Category = objectType.Category,
                SourceSystem = "demo",
                IdExtractionJson = BuildIdExtractionJson(objectType.IdAttribute, objectType.TypeName),
                IsCaseIdentifier = objectType.IsCaseIdentifier,
                IsInScope = objectType.IsInScope,
                AttributeFiltersJson = "[]",
                CreatedAt = seededAt,
                UpdatedAt = seededAt
            });
        }
        // The definitions are committed in one batch here, so they exist before any journal
        // ingestion starts.
        await _aiDbContext.SaveChangesAsync(cancellationToken);

        // ── Карта намерений сценария: Draft+Publish, затем привязка к процессу.
        // Сбой после записи процесса — компенсация снимает созданное.
        Guid? intentMapId = null;
        // Scenarios without an intent map skip this block, leaving IntentMapId null.
        if (scenario.IntentMap is { } intent)
        {
            try
            {
                // The call returns both the map row id and its draft id. The draft is the target
                // of the batched commands and of publishing.
                var (intentMapRowId, draftId) = await _mapApplicationService.CreateNewMapAsync(
                    intent.Title, "bpmn", 1, ownerId, null, cancellationToken); // level 1: a top-level map
                // The scenario graph is turned into map edit commands that are applied to the
                // draft as a single batch.
                var commands = await _referenceLayoutService.BuildCommandsAsync(intent.Graph, intent.Title,
                    cancellationToken);
                await _mapApplicationService.ApplyBatchChangesToDraftAsync(new UserDto(User), intentMapRowId, draftId,
                    commands, true, cancellationToken);
                await _mapApplicationService.PublishDraftAsync(intentMapRowId, draftId, ownerId, cancellationToken);

                // The id is recorded only after publishing succeeds. Any earlier failure in this
                // block reaches compensation with a null map id.
                intentMapId = intentMapRowId;
                record.IntentMapId = intentMapRowId;
                record.UpdatedAt = DateTime.UtcNow;
                // This second save persists the link between the process and the published map.
                await _aiDbContext.SaveChangesAsync(cancellationToken);

                // TTV-вехи: создание карты и её публикация.
                await _ttvMilestoneRecorder.RecordFirstOccurrence(record.Id, TtvMilestoneType.StudioDiagramCreated, cancellationToken);
                // Both milestones are recorded only after the map is linked. RecordFirstOccurrence
                // is called once per milestone type.
                await _ttvMilestoneRecorder.RecordFirstOccurrence(record.Id, TtvMilestoneType.ReferenceModelAttached, cancellationToken);
            }
            catch (Exception exception)
            {
                await CompensateScenarioAsync(record.Id, intentMapId);
                // The bare throw rethrows the original exception once compensation finishes.
                throw;
            }
        }

        // ── Журналы (множественные) через ту же проводку, что ручная загрузка
        // (RunNow): один и тот же путь чтения/валидации/маппинга/материализации.
        var journalSnapshots = new List<IngestionJobSnapshot>();
        // The event total is a long because it sums EventsWritten across several journals.
        long createdEvents = 0;
        var warnings = new List<string>();
        try
        {
            foreach (var journal in scenario.Journals)
            {
                // The await using disposes each journal stream at the end of its own iteration.
                await using var stream = _demoScenarioCatalog.OpenStream(journal);
                var snapshot = await _manualUploadService.RunNowAsync(
                    stream,
                    journal.FileName,
                    record.Id,
                    new IngestionJobRequest(journal.FileName, null, false, false,
                        journal.SourceSystemTag, record.Name, false),
                    ownerId,
                    cancellationToken);
                // Неуспех проводки → ошибка сквозь контроллер (422 с причиной),
                // после компенсации созданного.
                if (!snapshot.IsSuccess)
                {
                    await CompensateScenarioAsync(record.Id, intentMapId);
                    // The 422 stops at the first failing journal. The message is the snapshot's
                    // Error if present. Otherwise it is "not loaded" for a terminal job, or the
                    // queued-job text when the journal went to the queue instead of finishing
                    // synchronously.
                    return UnprocessableEntity(new
                    {
                        errors = new[]
                        {
                            snapshot.Error ?? (snapshot.IsTerminal
                                ? "Журнал не загружен"
                                : "Журнал слишком велик для синхронной загрузки и ушёл в очередь — демо-сценарий разворачивается только целиком")
                        },
                        journal = journal.FileName
                    });
                }
                // Only successful journals reach these accumulators, so the response reflects a
                // fully loaded scenario.
                journalSnapshots.Add(snapshot);
                createdEvents += snapshot.EventsWritten;
                warnings.AddRange(snapshot.Warnings);
            }
        }
        catch (Exception exception)
        {
            // This catch covers exceptions from opening streams or from RunNowAsync, as opposed to
            // unsuccessful snapshots.
            await CompensateScenarioAsync(record.Id, intentMapId);
            throw;
        }

        // ── Оргструктура сценария (если есть).
        try
        {
            if (scenario.OrgStructure is { } organization)
            {
                // The org structure is seeded for the owner and not per process, but a failure
                // still compensates the process.
                await _orgStructureDemoSeeder.SeedAsync(organization, ownerId, cancellationToken);
            }
        }
        catch (Exception exception)
        {
            await CompensateScenarioAsync(record.Id, intentMapId);
            throw;
        }

        // ── Discovery: сбой запуска — не блокирующий факт (процесс/журнал/карта
        // уже записаны и валидны).
        Guid? sourceMapId = null;
        // Discovery runs only after all data is written. A failure here leaves every created
        // record in place.
        try
        {
            var discovery = await _discoveryLauncher.StartDiscoveryAsync(record.Id, ownerId,
                DiscoveryTriggerSource.Manual, null, cancellationToken);
            // The discovery result's Id is returned as sourceMapId. It stays null if the launch
            // threw.
            sourceMapId = discovery.Id;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "BusinessProcesses.CreateFromScenario: финальный discovery не запущен для BP {BusinessProcessId} — данные материализованы, снимок отложен",
                record.Id);
        }

        // The cache entry for the new process id is invalidated once the data has been loaded.
        _narrativeService.InvalidateCache(record.Id);
        _logger.LogInformation(
            "BusinessProcesses.CreateFromScenario: BusinessProcessId={BusinessProcessId} Scenario={Scenario} Journals={Journals} ObjectTypes={ObjectTypes} Events={Events} UserId={UserId}",
            record.Id, scenario.Key, scenario.Journals.Count, scenario.ObjectTypes.Count, createdEvents, ownerId);
        // The audit event takes an int, so the total is clamped. For example, 3,000,000,000 events
        // are recorded as 2,147,483,647, while the response keeps the exact long.
        await _businessAudit.RecordAsync(
            BusinessAuditEvent.ProcessCreated(record.Id, record.Name, ownerId,
                (int)Math.Min(createdEvents, int.MaxValue), 0, true),
            cancellationToken);

        // The response carries the saved record, the discovery id (possibly null), the event
        // total, the merged warnings and the per-journal snapshots.
        return Ok(new BusinessProcessCreatedFromScenarioDto(
            record, sourceMapId, createdEvents, warnings, journalSnapshots));
    }
}
