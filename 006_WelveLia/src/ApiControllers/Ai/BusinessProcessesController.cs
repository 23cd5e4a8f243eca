/*
 * Exposes HTTP endpoints to list, read, create, update and delete business processes, with two
 * creation variants that also queue the first event-log ingestion from an uploaded file or a
 * built-in demo journal. Every creation path validates input before writing anything. It then
 * saves the process row, grants the caller an owner share, and compares license availability
 * captured before and after the change. When a non-empty reference map is attached, it records a
 * telemetry milestone. If queuing ingestion fails, compensation removes the shares and the saved
 * row again. All actions share the scoped AiDbContext, and id-based actions check existence before
 * access rights.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Services.Memory;
using WelveLia.AI.Services.People;
using WelveLia.Infrastructure.Ai.Services;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.OrgStructure;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.Share;
using WelveLia.Shared.Enums;
using static WelveLia.Common.LimitsConstants;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// API-контроллер для работы с бизнес-процессами
/// </summary>
[ProLicensedResource]
[RequireLicensedBusinessProcess]
[RequireFeature("process_mining_module")]
[Authorize]
[ActionAccessByPermission("ModuleProcessAnalyticsPrefixModuleActionsViewKey")]
[Route("api/v1/business-processes")]
[Tags("Business Process Aggregate API")]
[ApiController]
public partial class BusinessProcessesController : ControllerBase
{
    private const int MaxEventLogBrowseDepth = 50000;

    /// <summary>
    /// Used directly by the actions for reads and writes, and also by the compensation routines,
    /// which save through the same context.
    /// </summary>
    private readonly AiDbContext _aiDbContext;
    /// <summary>
    /// Consulted after the existence check in each id-based action, so a missing id answers 404
    /// before any 403; Get asks for Reader, while Update and Delete ask for Editor.
    /// </summary>
    private readonly IBusinessProcessAccessGuard _accessGuard;
    private readonly BusinessProcessObservabilityService _observabilityService;
    private readonly BusinessProcessNarrativeService _narrativeService;
    private readonly IDiscoveryLauncher _discoveryLauncher;
    private readonly IShareService _shareService;
    private readonly IIngestionService _ingestionService;
    private readonly IManualUploadService _manualUploadService;
    private readonly IDemoEventLogCatalog _demoCatalog;
    private readonly IDemoScenarioCatalog _demoScenarioCatalog;
    private readonly IMapApplicationService _mapApplicationService;
    private readonly IBpmnReferenceLayoutService _referenceLayoutService;
    private readonly IOrgStructureDemoSeeder _orgStructureDemoSeeder;
    private readonly IOcelEventStore _ocelEventStore;
    private readonly IAnalysisScopeResolver _analysisScopeResolver;
    private readonly ISocialNetworkService _socialNetworkService;
    private readonly IHierarchicalMemoryStore _memoryStore;
    private readonly IInsightSuppressionService _suppressionService;
    private readonly IOcelRebuildService _ocelRebuildService;
    private readonly IBusinessActivityAudit _businessAudit;
    private readonly IBusinessProcessPurgeService _purgeService;
    /// <summary>
    /// Used in pairs: CaptureAsync takes a snapshot before a create or delete, and LogChangesAsync
    /// later compares the state against that snapshot for the acting user.
    /// </summary>
    private readonly IBusinessProcessLicenseAvailability _licenseAvailability;
    private readonly IBusinessProcessListService _listService;
    private readonly ILogger<BusinessProcessesController> _logger;
    private readonly ITtvMilestoneRecorder _ttvMilestoneRecorder;

    /// <summary>
    /// The constructor only stores the injected services; no work happens here.
    /// </summary>
    public BusinessProcessesController(
        AiDbContext aiDbContext,
        IBusinessProcessAccessGuard accessGuard,
        BusinessProcessObservabilityService observabilityService,
        BusinessProcessNarrativeService narrativeService,
        IDiscoveryLauncher discoveryLauncher, IShareService shareService,
        IIngestionService ingestionService, IManualUploadService manualUploadService,
        IDemoEventLogCatalog demoCatalog, IDemoScenarioCatalog demoScenarioCatalog,
        IMapApplicationService mapApplicationService,
        IBpmnReferenceLayoutService referenceLayoutService,
        IOrgStructureDemoSeeder orgStructureDemoSeeder,
        IOcelEventStore ocelEventStore,
        IAnalysisScopeResolver analysisScopeResolver,
        ISocialNetworkService socialNetworkService,
        IHierarchicalMemoryStore memoryStore,
        IInsightSuppressionService suppressionService,
        IOcelRebuildService ocelRebuildService,
        IBusinessActivityAudit businessAudit,
        IBusinessProcessPurgeService purgeService,
        IBusinessProcessLicenseAvailability licenseAvailability,
        IBusinessProcessListService listService,
        ILogger<BusinessProcessesController> logger,
        ITtvMilestoneRecorder ttvMilestoneRecorder)
    {
        _aiDbContext = aiDbContext;
        _accessGuard = accessGuard;
        _observabilityService = observabilityService;
        _narrativeService = narrativeService;
        _discoveryLauncher = discoveryLauncher;
        _shareService = shareService;
        _ingestionService = ingestionService;
        _manualUploadService = manualUploadService;
        _demoCatalog = demoCatalog;
        _demoScenarioCatalog = demoScenarioCatalog;
        _mapApplicationService = mapApplicationService;
        _referenceLayoutService = referenceLayoutService;
        _orgStructureDemoSeeder = orgStructureDemoSeeder;
        _ocelEventStore = ocelEventStore;
        _analysisScopeResolver = analysisScopeResolver;
        _socialNetworkService = socialNetworkService;
        _memoryStore = memoryStore;
        _suppressionService = suppressionService;
        _ocelRebuildService = ocelRebuildService;
        _businessAudit = businessAudit;
        _purgeService = purgeService;
        _licenseAvailability = licenseAvailability;
        _listService = listService;
        _logger = logger;
        _ttvMilestoneRecorder = ttvMilestoneRecorder;
    }

    /// <summary>
    /// Список бизнес-процессов, доступных пользователю.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(IReadOnlyList<BusinessProcessListItemDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> List(CancellationToken cancellationToken)
    {
        // The user DTO is built from the request's claims principal and passed whole, so the list
        // service decides which processes are active and visible.
        var user = new UserDto(User);
        var items = await _listService.GetActiveAsync(user, cancellationToken);
        return Ok(items);
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get([LicenseEntityId] Guid id)
    {
        // EventTypes is eagerly included so that the returned entity carries its event types in
        // the response body.
        var process = await _aiDbContext.BusinessProcesses
            .Include(businessProcess => businessProcess.EventTypes)
            .FirstOrDefaultAsync(businessProcess => businessProcess.Id == id, HttpContext.RequestAborted);

        // Existence is checked first, so an unknown id gets 404 without consulting the access
        // guard.
        if (process == null)
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        // Reading requires only the Reader role.
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted);
        if (!hasAccess)
        {
            return Forbid();
        }

        // The tracked entity itself is serialized, not a DTO.
        return Ok(process);
    }

    /// <summary>
    /// Создание нового бизнес-процесса.
    /// Owner автоматически добавляется в Share.
    /// </summary>
    [ActionAccessByPermission("ModuleProcessAnalyticsFunctionsBusinessProcessesActionsCreateKey")]
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] BusinessProcessInput input)
    {
        // Validation runs before anything is built or saved, so a bad request leaves no rows
        // behind.
        var validationError = ValidateInput(input);
        if (validationError != null)
        {
            return BadRequest(new { error = validationError });
        }

        // The caller becomes the owner; the same id is used later for the share grant, the license
        // log and the audit record.
        var userId = new UserDto(User).Id;
        var process = new BusinessProcess
        {
            Id = Guid.NewGuid(),
            Name = input.Name.Trim(),
            Description = input.Description,
            OwnerUserId = userId,
            IntentMapId = input.IntentMapId,
            DefaultWindowDays = input.DefaultWindowDays,
            MapVersionPolicy = input.MapVersionPolicy,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // The snapshot must be taken before the row is added, otherwise LogChangesAsync would have
        // no earlier state to compare with.
        var availabilityBefore = await _licenseAvailability.CaptureAsync(HttpContext.RequestAborted);
        _aiDbContext.BusinessProcesses.Add(process);
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
        // The milestone is recorded only for a real map id: null skips it through the pattern, and
        // Guid.Empty skips it through the explicit comparison.
        if (process.IntentMapId is { } referenceMapId && referenceMapId != Guid.Empty)
        {
            await _ttvMilestoneRecorder.RecordFirstOccurrence(
                process.Id,
                Domain.Core.Telemetry.Entities.TtvMilestoneType.ReferenceModelAttached,
                HttpContext.RequestAborted);
        }
        // The owner share is granted only after SaveChangesAsync has persisted the process row.
        await _shareService.GrantBusinessProcessOwner(process.Id, userId.ToString(), HttpContext.RequestAborted);
        await _licenseAvailability.LogChangesAsync(availabilityBefore, userId, HttpContext.RequestAborted);

        _logger.LogInformation("BusinessProcesses.Create: BusinessProcessId={BusinessProcessId} UserId={UserId} Name={Name}",
            process.Id, userId, process.Name);
        // The boolean argument is true on success; the failing branch of CreateAndIngestAsync
        // passes false together with the error message.
        await _businessAudit.RecordAsync(
            BusinessAuditEvent.ProcessCreated(process.Id, process.Name, userId, 0, 0, true),
            HttpContext.RequestAborted);

        return Ok(process);
    }

    /// <summary>
    /// Создание бизнес-процесса вместе с первичной загрузкой журнала — одним действием.
    /// Сначала BP (с ownerом в Share), затем фоновый job загрузки. Если файл как формат
    /// не распознан — BP откатывается, пользователь получает ошибку (fail-fast).
    /// </summary>
    [ActionAccessByPermission("ModuleProcessAnalyticsFunctionsBusinessProcessesActionsCreateKey")]
    [HttpPost("with-log")]
    [RequestSizeLimit(Limits.EVENT_LOG_UPLOAD_MAX_LIMIT_BYTES)]
    [ProducesResponseType(typeof(BusinessProcessCreatedDto), StatusCodes.Status202Accepted)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> CreateWithLog(
        IFormFile file,
        [FromForm] string name,
        [FromForm] string? description,
        [FromForm] Guid? intentMapId,
        [FromForm] int defaultWindowDays,
        [FromForm] string? mapVersionPolicy,
        [FromForm] string mappingJson,
        CancellationToken cancellationToken)
    {
        // A null or zero-length upload is rejected before the mapping JSON is parsed.
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { error = "Файл пуст" });
        }

        ColumnMapping mapping;
        try
        {
            // Only JsonException is turned into a 400 here; any other parse failure propagates
            // unchanged.
            mapping = ColumnMappingJson.Parse(mappingJson);
        }
        catch (JsonException)
        {
            return BadRequest(new { error = "Некорректный mappingJson" });
        }

        var input = new BusinessProcessInput(name, description, intentMapId, defaultWindowDays, mapVersionPolicy);
        // The stream is passed as a method group, so the file is opened only inside
        // CreateAndIngestAsync after validation and saving have succeeded.
        return await CreateAndIngestAsync(input, file.OpenReadStream, file.FileName, mapping, cancellationToken);
    }

    /// <summary>
    /// Создание бизнес-процесса с загрузкой встроенного демо-журнала.
    /// </summary>
    [ActionAccessByPermission("ModuleProcessAnalyticsFunctionsBusinessProcessesActionsCreateKey")]
    [HttpPost("from-demo")]
    [ProducesResponseType(typeof(BusinessProcessCreatedDto), StatusCodes.Status202Accepted)]
    public async Task<IActionResult> CreateFromDemo(
        [FromBody] CreateFromDemoInput input,
        CancellationToken cancellationToken)
    {
        // An unknown demo key is rejected before any entity is created.
        var demo = _demoCatalog.Find(input.DemoKey);
        if (demo == null)
        {
            return BadRequest(new { error = $"Неизвестный демо-журнал: {input.DemoKey}" });
        }

        // Blank fields fall back to defaults. For example, Name "  " with no window and no policy
        // becomes the demo's Title, a 30-day window and the policy "WindowEnd".
        var processInput = new BusinessProcessInput(
            string.IsNullOrWhiteSpace(input.Name) ? demo.Title : input.Name.Trim(),
            input.Description,
            input.IntentMapId,
            input.DefaultWindowDays ?? 30,
            string.IsNullOrWhiteSpace(input.MapVersionPolicy) ? "WindowEnd" : input.MapVersionPolicy);

        // Demo journals carry no column mapping, so null is handed on and reaches the job request
        // as is.
        return await CreateAndIngestAsync(
            processInput,
            () => _demoCatalog.OpenStream(demo),
            demo.FileName,
            null,
            cancellationToken);
    }

    /// <summary>
    /// Общий конвейер создания BP + первичной загрузки журнала (загруженный файл либо демо).
    /// Файл обрабатывается фоновым job'ом ingestion; не распознанный формат — fail-fast с
    /// откатом BP.
    /// </summary>
    private async Task<IActionResult> CreateAndIngestAsync(
        BusinessProcessInput input,
        Func<Stream> openStream,
        string fileName,
        ColumnMapping? mapping,
        CancellationToken cancellationToken)
    {
        // Validation is repeated here so that both the upload and the demo endpoints are covered
        // by one check before any write.
        var validationError = ValidateInput(input);
        if (validationError != null)
        {
            return BadRequest(new { error = validationError });
        }

        var userId = new UserDto(User).Id;
        var process = new BusinessProcess
        {
            Id = Guid.NewGuid(),
            Name = input.Name.Trim(),
            Description = input.Description,
            OwnerUserId = userId,
            IntentMapId = input.IntentMapId,
            DefaultWindowDays = input.DefaultWindowDays,
            MapVersionPolicy = input.MapVersionPolicy,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        // The order is snapshot, save, owner share, license log, then milestone. This differs from
        // Create, where the milestone is recorded before the share.
        var availabilityBefore = await _licenseAvailability.CaptureAsync(cancellationToken);
        _aiDbContext.BusinessProcesses.Add(process);
        await _aiDbContext.SaveChangesAsync(cancellationToken);
        await _shareService.GrantBusinessProcessOwner(process.Id, userId.ToString(), cancellationToken);
        await _licenseAvailability.LogChangesAsync(availabilityBefore, userId, cancellationToken);
        if (process.IntentMapId is { } referenceMapId && referenceMapId != Guid.Empty)
        {
            await _ttvMilestoneRecorder.RecordFirstOccurrence(
                process.Id,
                Domain.Core.Telemetry.Entities.TtvMilestoneType.ReferenceModelAttached,
                cancellationToken);
        }

        // The job is assigned only inside the try block. Every catch either returns or rethrows,
        // so job is set whenever execution continues past it.
        IngestionJobSnapshot job;
        try
        {
            // The delegate opens the stream here, and await using disposes it when the try block
            // ends, after the enqueue call has returned.
            await using var stream = openStream();
            // The request asks not to replace existing data and to launch discovery afterwards;
            // the file name serves both as the file name and as the source-system tag.
            job = await _manualUploadService.EnqueueAsync(
                stream,
                fileName,
                process.Id,
                new IngestionJobRequest(
                    FileName: fileName,
                    Mapping: mapping!,
                    ReplaceExisting: false,
                    LaunchDiscovery: true, SourceSystemTag: fileName, ProcessName: process.Name),
                userId,
                cancellationToken);
        }
        catch (UnsupportedFileFormatException exception)
        {
            // An unrecognised format undoes the creation, records a failed audit entry with the
            // exception message, and answers 400 with that message.
            await CompensateCreateAsync(process.Id);
            await _businessAudit.RecordAsync(
                BusinessAuditEvent.ProcessCreated(process.Id, process.Name, userId, 0, 0, false, exception.Message),
                cancellationToken);
            return BadRequest(new { error = exception.Message });
        }
        catch
        {
            // Any other failure also removes the half-created process, then rethrows with the
            // original stack so the caller sees the real error.
            await CompensateCreateAsync(process.Id);
            throw;
        }

        // The cached narrative for this id is invalidated once the ingestion job is queued.
        _narrativeService.InvalidateCache(process.Id);

        _logger.LogInformation(
            "BusinessProcesses.CreateWithLog: BusinessProcessId={BusinessProcessId} JobId={JobId} UserId={UserId}",
            process.Id, job.Id, userId);
        await _businessAudit.RecordAsync(
            BusinessAuditEvent.ProcessCreated(process.Id, process.Name, userId, 0, 0, true),
            cancellationToken);

        // The response is 202 Accepted because ingestion continues in the queued job; the body
        // combines the process with the job snapshot.
        return Accepted(new BusinessProcessCreatedDto(process, job));
    }

    /// <summary>
    /// Deletes every share of the process first and then its row. Any exception is logged and
    /// swallowed, so the caller's own 400 response or rethrow still happens. SaveChangesAsync is
    /// called here without the request token.
    /// </summary>
    private async Task CompensateCreateAsync(Guid businessProcessId)
    {
        try
        {
            var user = new UserDto(User);
            var shares = await _shareService.GetBusinessProcessShares(businessProcessId);
            foreach (var share in shares)
            {
                await _shareService.Delete(user, share.Id);
            }

            var process = await _aiDbContext.BusinessProcesses.FindAsync(businessProcessId);
            if (process != null)
            {
                _aiDbContext.BusinessProcesses.Remove(process);
                await _aiDbContext.SaveChangesAsync();
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "BusinessProcesses.Compensate: не удалось откатить BP {BusinessProcessId}",
                businessProcessId);
        }
    }

    /// <summary>Каталог демо-сценариев.</summary>
    [HttpGet("scenarios")]
    [ProducesResponseType(typeof(IReadOnlyList<DemoScenarioView>), StatusCodes.Status200OK)]
    public IActionResult ListScenarios()
    {
        // Each catalog entry is projected into a summary view; the list is materialized before it
        // is returned.
        return Ok(_demoScenarioCatalog.List()
            .Select(ToScenarioView)
            .ToList());
    }

    /// <summary>
    /// Aggregates the scenario for display. For example, journals with 100 and 250 events give a
    /// journal count of 2 and a total of 350 events. The two flags report whether an intent map and
    /// an org structure are present.
    /// </summary>
    private static DemoScenarioView ToScenarioView(DemoScenario scenario)
    {
        return new DemoScenarioView(
            scenario.Key,
            scenario.Direction,
            scenario.Title,
            scenario.Description,
            scenario.Journals.Count,
            scenario.Journals.Sum(journal => journal.Events),
            scenario.ObjectTypes.Count,
            scenario.Journals.Select(journal => journal.SourceSystemTag).ToList(),
            scenario.IntentMap != null,
            scenario.OrgStructure != null);
    }

    /// <summary>
    /// Удаление сущностей, созданных при импорте сценария. Шаги выполняются независимо:
    /// сбой одного из них логируется и не отменяет следующие.
    /// </summary>
    private async Task CompensateScenarioAsync(Guid businessProcessId, Guid? mapId)
    {
        // Steps run in a fixed order: jobs are stopped first, then the dependent data is removed,
        // and the process row goes last after everything that refers to its id.
        var user = new UserDto(User);

        // Pending and processing jobs are marked Failed before their rows are deleted by the later
        // ingestion-jobs step.
        await CompensateStepAsync("активные задачи загрузки", CancelProcessingJobsAsync);

        // The map step runs only when a map id was passed in; it soft-deletes the map on behalf of
        // the current user.
        if (mapId is { } createdMapId)
        {
            await CompensateStepAsync("карта-эталон",
                () => _mapApplicationService.SoftDeleteMapAsync(createdMapId, user.Id));
        }

        await CompensateStepAsync("типы объектов", async () =>
        {
            // ExecuteDeleteAsync issues a set-based DELETE in the database without loading or
            // tracking the entities.
            await _aiDbContext.ObjectTypeDefinitions
                .Where(objectType => objectType.BusinessProcessId == businessProcessId)
                .ExecuteDeleteAsync();
        });

        // The OCEL event data for the process is removed through the event store rather than
        // through the context.
        await CompensateStepAsync("OCEL", () => _ocelEventStore.DeleteByBusinessProcessAsync(businessProcessId));

        await CompensateStepAsync("ingestion-jobs", async () =>
        {
            await _aiDbContext.IngestionJobs
                .Where(job => job.BusinessProcessId == businessProcessId)
                .ExecuteDeleteAsync();
        });

        // Shares are removed one by one through the share service on behalf of the current user,
        // exactly as in CompensateCreateAsync.
        await CompensateStepAsync("owner-share", async () =>
        {
            var shares = await _shareService.GetBusinessProcessShares(businessProcessId);
            foreach (var share in shares)
            {
                await _shareService.Delete(user, share.Id);
            }
        });

        await CompensateStepAsync("бизнес-процесс", async () =>
        {
            var process = await _aiDbContext.BusinessProcesses.FindAsync(businessProcessId);
            if (process != null)
            {
                _aiDbContext.BusinessProcesses.Remove(process);
                await _aiDbContext.SaveChangesAsync();
            }
        });

        // Catches and logs every exception per step, so one failing step never stops the steps
        // after it.
        async Task CompensateStepAsync(string step, Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception,
                    "BusinessProcesses.CompensateScenario: шаг '{Step}' не удался — компенсация продолжается",
                    step);
            }
        }

        async Task CancelProcessingJobsAsync()
        {
            // Only jobs still in Pending or Processing are selected; finished or already failed
            // jobs keep their status.
            var jobs = await _aiDbContext.IngestionJobs
                .Where(job => job.BusinessProcessId == businessProcessId
                              && (job.Status == IngestionStatus.Pending
                                  || job.Status == IngestionStatus.Processing))
                .ToListAsync();
            foreach (var job in jobs)
            {
                job.Status = IngestionStatus.Failed;
                job.Error = "Компенсация сценария — BP уже удалён";
            }

            // Nothing is saved when no job matched.
            if (jobs.Count > 0)
            {
                await _aiDbContext.SaveChangesAsync();
            }
        }
    }

    /// <summary>
    /// Обновление бизнес-процесса (имя, описание, карта-эталон, окно анализа, политика версий карты).
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update([LicenseEntityId] Guid id, [FromBody] BusinessProcessInput input)
    {
        // Loads by primary key, so an entity already tracked by the context is returned without a
        // query.
        var process = await _aiDbContext.BusinessProcesses.FindAsync(new object?[] { id }, HttpContext.RequestAborted);
        if (process == null)
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        // Updating requires the Editor role.
        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted);
        if (!hasAccess)
        {
            return Forbid();
        }

        // Validation comes after the access check, so a caller without rights gets 403 even for
        // invalid input.
        var validationError = ValidateInput(input);
        if (validationError != null)
        {
            return BadRequest(new { error = validationError });
        }

        process.Name = input.Name.Trim();
        process.Description = input.Description;
        // Computed before IntentMapId is overwritten. It is true only for a non-empty id that
        // differs from the current one: current A with input A gives false, current null with
        // input B gives true, and input null gives false.
        var referenceModelAttached = input.IntentMapId is { } newMapId
            && newMapId != Guid.Empty
            && newMapId != process.IntentMapId;
        process.IntentMapId = input.IntentMapId;
        process.DefaultWindowDays = input.DefaultWindowDays;
        process.MapVersionPolicy = input.MapVersionPolicy;
        process.UpdatedAt = DateTime.UtcNow;
        // The milestone is recorded only after the update has been saved.
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
        if (referenceModelAttached)
        {
            await _ttvMilestoneRecorder.RecordFirstOccurrence(
                process.Id,
                Domain.Core.Telemetry.Entities.TtvMilestoneType.ReferenceModelAttached,
                HttpContext.RequestAborted);
        }

        _logger.LogInformation("BusinessProcesses.Update: BusinessProcessId={BusinessProcessId} UserId={UserId}",
            id, new UserDto(User).Id);

        return Ok(process);
    }

    /// <summary>
    /// Удаление бизнес-процесса вместе со связанными с ним данными.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id)
    {
        // AnyAsync checks existence without loading the entity, since the purge service works from
        // the id alone.
        var exists = await _aiDbContext.BusinessProcesses
            .AnyAsync(businessProcess => businessProcess.Id == id, HttpContext.RequestAborted);
        if (!exists)
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        var hasAccess = await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted);
        if (!hasAccess)
        {
            return Forbid();
        }

        // The snapshot is taken before the purge so that the license log can compare the state
        // after deletion.
        var availabilityBefore = await _licenseAvailability.CaptureAsync(HttpContext.RequestAborted);
        var user = new UserDto(User);
        try
        {
            // All removal of the process and its data is handed to the purge service. A Postgres
            // lock_not_available error (SQLSTATE 55P03) becomes 409, and any other exception
            // propagates.
            await _purgeService.PurgeAsync(id, user, HttpContext.RequestAborted);
        }
        catch (Npgsql.PostgresException ex) when (ex.SqlState == "55P03")
        {
            // lock_not_available: таблицы процесса сейчас заняты другим читателем.
            return Conflict(new { error = "BI сейчас читает данные процесса — повторите удаление позже" });
        }

        // Reached only after a successful purge; the conflict branch returns before the license
        // change is logged.
        await _licenseAvailability.LogChangesAsync(availabilityBefore, user.Id, HttpContext.RequestAborted);
        return Ok();
    }
}
