/*
 * Exposes the setup endpoints of a business process: event types, object type definitions, OCEL
 * rebuild state, observability mode, reference period and KPI targets. Every action calls the
 * access guard for the route id, with the Reader role for reads and the Editor role for writes.
 * Most writes load or create entities in the AI database context, change them and save in one
 * SaveChangesAsync call. Observability changes go through the observability service instead. All
 * database and store calls pass the request-aborted token, so a dropped client cancels them. Some
 * actions look up the entity before the access check, so a missing id returns 404 before any 403.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Models.Ocel;
using IoPath = System.IO.Path;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Models.BusinessProcesses;
using IngestionJobStatus = WelveLia.AI.Persistence.Entities.IngestionStatus;
using WelveLia.AI.Services;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Ingestion;
using Microsoft.Extensions.Options;
using WelveLia.AI.Services.Ocel;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Infrastructure.Auth.Licence;

namespace WelveLia.ApiControllers.Ai;

public partial class BusinessProcessesController : ControllerBase
{
    /// <summary>
    /// Returns the process's event types sorted by event type name. The access check runs first, so
    /// a process id with no rows returns an empty list, not 404.
    /// </summary>
    [HttpGet("{id:guid}/event-types")]
    public async Task<IActionResult> ListEventTypes([LicenseEntityId] Guid id)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        var eventTypes = await _aiDbContext.BusinessProcessEventTypes
            .Where(eventType => eventType.BusinessProcessId == id)
            .OrderBy(eventType => eventType.EventType)
            .ToListAsync(HttpContext.RequestAborted);

        return Ok(eventTypes);
    }

    [HttpPost("{id:guid}/event-types")]
    public async Task<IActionResult> AddEventType([LicenseEntityId] Guid id, [FromBody] EventTypeInput input)
    {
        // The process is loaded only to tell "not found" apart from "forbidden". A missing process
        // returns 404 before access is checked.
        var process = await _aiDbContext.BusinessProcesses.FindAsync([id], HttpContext.RequestAborted);
        if (process is null)
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // An input error from the validation helper is returned as the 400 message unchanged.
        var inputError = ValidateEventTypeInput(input);
        if (inputError is not null)
        {
            return BadRequest(new { error = inputError });
        }

        // The event type name is trimmed before it is stored, so "  Created " is saved as
        // "Created". The duplicate error below quotes the untrimmed input.
        var eventType = new BusinessProcessEventType
        {
            Id = Guid.NewGuid(),
            BusinessProcessId = id,
            EventType = input.EventType.Trim(),
            IsCaseInitiator = input.IsCaseInitiator,
            AttributeFiltersJson = input.AttributeFiltersJson,
            CreatedAt = DateTime.UtcNow,
        };
        _aiDbContext.BusinessProcessEventTypes.Add(eventType);

        // Duplicates are not checked in advance. The insert is attempted, and a database unique
        // violation is turned into a 400. Any other DbUpdateException propagates.
        try
        {
            await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
        }
        catch (DbUpdateException ex) when (IsUniqueViolation(ex))
        {
            return BadRequest(new { error = $"EventType '{input.EventType}' уже добавлен для процесса" });
        }

        _logger.LogInformation(
            "BusinessProcesses.AddEventType: BusinessProcessId={BusinessProcessId} EventType={EventType} IsCaseInitiator={IsCaseInitiator}",
            id, eventType.EventType, eventType.IsCaseInitiator);

        return Ok(eventType);
    }

    [HttpPut("{id:guid}/event-types/{eventTypeId:guid}")]
    public async Task<IActionResult> UpdateEventType([LicenseEntityId] Guid id, Guid eventTypeId, [FromBody] EventTypeUpdateInput input)
    {
        // The lookup matches both the event type id and the process id, so an id that belongs to
        // another process returns 404 rather than being changed through this route.
        var eventType = await _aiDbContext.BusinessProcessEventTypes
            .FirstOrDefaultAsync(item => item.Id == eventTypeId && item.BusinessProcessId == id, HttpContext.RequestAborted);
        if (eventType is null)
        {
            return NotFound(new { error = "EventType не найден" });
        }

        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // The new filters must pass the same conditions-JSON check as object types, or the action
        // returns 400 before any field changes.
        if (!IsValidConditionsJson(input.AttributeFiltersJson))
        {
            return BadRequest(new { error = "AttributeFiltersJson не разобран (ожидается JSON-массив условий)" });
        }

        // Only the initiator flag and the filters can change. The event type name stays fixed once
        // created.
        eventType.IsCaseInitiator = input.IsCaseInitiator;
        eventType.AttributeFiltersJson = input.AttributeFiltersJson;
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);

        return Ok(eventType);
    }

    [HttpDelete("{id:guid}/event-types/{eventTypeId:guid}")]
    public async Task<IActionResult> DeleteEventType([LicenseEntityId] Guid id, Guid eventTypeId)
    {
        // This is scoped by process id like the update. A missing row returns a bare 404 with no
        // error body.
        var eventType = await _aiDbContext.BusinessProcessEventTypes
            .FirstOrDefaultAsync(item => item.Id == eventTypeId && item.BusinessProcessId == id, HttpContext.RequestAborted);
        if (eventType is null)
        {
            return NotFound();
        }

        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        _aiDbContext.BusinessProcessEventTypes.Remove(eventType);
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
        return Ok();
    }

    [HttpGet("{id:guid}/object-types")]
    public async Task<IActionResult> ListObjectTypes([LicenseEntityId] Guid id)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // The definitions are sorted by type name and mapped through ToObjectTypeView, so the raw
        // entities are never returned.
        var definitions = await _aiDbContext.ObjectTypeDefinitions
            .Where(definition => definition.BusinessProcessId == id)
            .OrderBy(definition => definition.TypeName)
            .ToListAsync(HttpContext.RequestAborted);

        return Ok(definitions.Select(ToObjectTypeView).ToList());
    }

    [HttpPut("{id:guid}/object-types/{objectTypeId:guid}")]
    public async Task<IActionResult> UpdateObjectType(
        [LicenseEntityId] Guid id,
        Guid objectTypeId,
        [FromBody] ObjectTypeUpdateInput input)
    {
        var definition = await _aiDbContext.ObjectTypeDefinitions
            .FirstOrDefaultAsync(item => item.Id == objectTypeId && item.BusinessProcessId == id, HttpContext.RequestAborted);
        if (definition is null)
        {
            return NotFound(new { error = "Тип объекта не найден" });
        }

        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        if (!IsValidConditionsJson(input.AttributeFiltersJson))
        {
            return BadRequest(new { error = "AttributeFiltersJson не разобран" });
        }

        // At most one case-identifier type per process is enforced here. The extra query runs only
        // when the flag turns from false to true. Keeping a type that already has it, or clearing
        // the flag, skips the check. The current row is excluded by id.
        if (input.IsCaseIdentifier && !definition.IsCaseIdentifier)
        {
            var anotherCaseIdentifier = await _aiDbContext.ObjectTypeDefinitions
                .AnyAsync(item => item.BusinessProcessId == id && item.IsCaseIdentifier && item.Id != objectTypeId,
                    HttpContext.RequestAborted);
            if (anotherCaseIdentifier)
            {
                return BadRequest(new { error = "У процесса уже есть другой тип объекта с IsCaseIdentifier=true" });
            }
        }

        definition.IsCaseIdentifier = input.IsCaseIdentifier;
        definition.IsInScope = input.IsInScope;
        definition.AttributeFiltersJson = input.AttributeFiltersJson;
        definition.UpdatedAt = DateTime.UtcNow;
        // The editing user's id is read from the request's claims principal through UserDto.
        definition.UpdatedByUserId = new UserDto(User).Id;
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);

        return Ok(ToObjectTypeView(definition));
    }

    [HttpDelete("{id:guid}/object-types/{objectTypeId:guid}")]
    public async Task<IActionResult> DeleteObjectType([LicenseEntityId] Guid id, Guid objectTypeId)
    {
        var definition = await _aiDbContext.ObjectTypeDefinitions
            .FirstOrDefaultAsync(item => item.Id == objectTypeId && item.BusinessProcessId == id, HttpContext.RequestAborted);
        if (definition is null)
        {
            return NotFound();
        }

        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        _aiDbContext.ObjectTypeDefinitions.Remove(definition);
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
        return Ok();
    }

    [HttpGet("{id:guid}/ocel-state")]
    public async Task<IActionResult> GetOcelState([LicenseEntityId] Guid id)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // Reads the current object type config without tracking and reduces it to a fingerprint.
        // That fingerprint is compared with those recorded on completed ingestion jobs.
        var definitions = await _aiDbContext.ObjectTypeDefinitions
            .AsNoTracking()
            .Where(definition => definition.BusinessProcessId == id)
            .ToListAsync(HttpContext.RequestAborted);
        var currentFingerprint = ObjectTypeConfigFingerprint.Compute(definitions);

        var jobFingerprints = await _aiDbContext.IngestionJobs
            .AsNoTracking()
            .Where(job => job.BusinessProcessId == id && job.Status == IngestionJobStatus.Completed)
            .Select(job => job.OcelConfigFingerprint)
            .ToListAsync(HttpContext.RequestAborted);
        // If no completed job exists, sourcesCompleted is false and staleness is reported as
        // false.
        var sourcesCompleted = jobFingerprints.Count > 0;

        var storeAvailable = true;
        var hasData = false;
        // An unavailable event store does not fail the request. It is reported as
        // storeAvailable=false with hasData left false, and a warning is logged.
        try
        {
            hasData = await _ocelEventStore.HasEventsAsync(id, HttpContext.RequestAborted);
        }
        catch (OcelStoreUnavailableException ex)
        {
            storeAvailable = false;
            _logger.LogWarning(ex,
                "Хранилище событий недоступно при проверке состояния OCEL (BP {BusinessProcessId})", id);
        }

        // The result has three states. With current "a": jobs ["a","a"] give false, ["a","b"] give
        // true, ["a",null] give null, and no jobs give false. One mismatching fingerprint
        // outweighs any null.
        bool? isStale = sourcesCompleted
            ? jobFingerprints.Any(fingerprint => fingerprint is not null && fingerprint != currentFingerprint)
                ? true
                : jobFingerprints.Any(fingerprint => fingerprint is null)
                    ? null
                    : false
            : false;

        // The applied fingerprint is reported only when every non-null job fingerprint agrees.
        // ["a",null,"a"] gives "a", ["a","b"] gives null, and all-null gives null.
        var distinctJobFingerprints = jobFingerprints.Where(fingerprint => fingerprint is not null).Distinct()
            .ToList();
        var generationFingerprint = distinctJobFingerprints.Count == 1 ? distinctJobFingerprints[0] : null;

        return Ok(new
        {
            stale = isStale,
            hasData,
            sourcesCompleted,
            storeAvailable,
            currentFingerprint,
            appliedFingerprint = generationFingerprint,
        });
    }

    [HttpPut("{id:guid}/observability")]
    public async Task<IActionResult> SetObservability([LicenseEntityId] Guid id, [FromBody] ObservabilityChangeInput input)
    {
        // The mode is checked against ObservabilityMode.All before any database or access work, so
        // an unknown mode returns 400 even for callers without access.
        if (!ObservabilityMode.All.Contains(input.Mode))
        {
            return BadRequest(new { error = $"Недопустимый режим: {input.Mode}" });
        }

        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // A resume time is optional. When given, it must be strictly later than the server's
        // current UTC time.
        if (input.AutoResumeAt is { } autoResumeAt && autoResumeAt <= DateTime.UtcNow)
        {
            return BadRequest(new { error = "AutoResumeAt должен быть в будущем (UTC)" });
        }

        // The service reports errors by exception type. ArgumentException and its subclasses
        // become 400, and InvalidOperationException becomes 404 with the exception message as the
        // error text. Other exceptions propagate.
        try
        {
            var process = await _observabilityService.ChangeModeAsync(
                id, input.Mode, new UserDto(User).Id, input.Reason, input.AutoResumeAt, "User",
                HttpContext.RequestAborted);
            return Ok(process);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
        catch (InvalidOperationException ex)
        {
            return NotFound(new { error = ex.Message });
        }
    }

    [HttpPut("{id:guid}/reference-period")]
    public async Task<IActionResult> SetReferencePeriod([LicenseEntityId] Guid id, [FromBody] ReferencePeriodInput input)
    {
        // Validation runs before the database lookup. The name is required, and its trimmed length
        // may be at most 256 characters, so padding does not count toward the limit.
        if (string.IsNullOrWhiteSpace(input.Name))
        {
            return BadRequest(new { error = "Имя эталонного периода обязательно" });
        }

        if (input.Name.Trim().Length > 256)
        {
            return BadRequest(new { error = "Имя эталонного периода — не более 256 символов" });
        }

        // An empty range is rejected: FromUtc equal to ToUtc returns 400, as does a reversed
        // range.
        if (input.FromUtc >= input.ToUtc)
        {
            return BadRequest(new { error = "Начало эталонного периода должно быть раньше конца" });
        }

        var process = await _aiDbContext.BusinessProcesses.FindAsync([id], HttpContext.RequestAborted);
        if (process is null)
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // The actor id is read once so the stored value and the logged value match.
        var actorUserId = new UserDto(User).Id;

        // All five reference-period fields are written together, along with UpdatedAt. The period
        // name, range, author and set time therefore always describe the same change.
        process.ReferencePeriodName = input.Name.Trim();
        process.ReferencePeriodFromUtc = input.FromUtc;
        process.ReferencePeriodToUtc = input.ToUtc;
        process.ReferencePeriodSetByUserId = actorUserId;
        process.ReferencePeriodSetAt = DateTime.UtcNow;
        process.UpdatedAt = DateTime.UtcNow;
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);

        _logger.LogInformation(
            "BusinessProcesses.SetReferencePeriod: BusinessProcessId={BusinessProcessId} Name={Name} From={From} To={To} UserId={UserId}",
            id, process.ReferencePeriodName, input.FromUtc, input.ToUtc, actorUserId);

        return Ok(process);
    }

    [HttpDelete("{id:guid}/reference-period")]
    public async Task<IActionResult> ClearReferencePeriod([LicenseEntityId] Guid id)
    {
        var process = await _aiDbContext.BusinessProcesses.FindAsync([id], HttpContext.RequestAborted);
        if (process is null)
        {
            return NotFound(new { error = "Бизнес-процесс не найден" });
        }

        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // Clearing nulls the same five fields that SetReferencePeriod writes, so the period has no
        // leftover partial state. The process row stays.
        process.ReferencePeriodName = null;
        process.ReferencePeriodFromUtc = null;
        process.ReferencePeriodToUtc = null;
        process.ReferencePeriodSetByUserId = null;
        process.ReferencePeriodSetAt = null;
        process.UpdatedAt = DateTime.UtcNow;
        await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);

        _logger.LogInformation(
            "BusinessProcesses.ClearReferencePeriod: BusinessProcessId={BusinessProcessId} UserId={UserId}",
            id, new UserDto(User).Id);

        return Ok(process);
    }

    [HttpGet("{id:guid}/kpi-targets")]
    public async Task<IActionResult> GetKpiTargets([LicenseEntityId] Guid id)
    {
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // Targets are read without tracking in creation order, oldest first, and projected through
        // ProjectKpiTarget before they are returned.
        var targets = await _aiDbContext.BusinessProcessKpiTargets
            .AsNoTracking()
            .Where(target => target.BusinessProcessId == id)
            .OrderBy(target => target.CreatedAt)
            .ToListAsync(HttpContext.RequestAborted);

        return Ok(targets.Select(ProjectKpiTarget));
    }
}
