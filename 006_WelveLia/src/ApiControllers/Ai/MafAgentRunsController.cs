/*
 * Exposes HTTP endpoints that start, read, audit, cancel and list agent runs for a business
 * process. Starting a run and loading a single run go through IMafAgentService, while the audit
 * trail and the per-process list query AiDbContext directly with no-tracking reads. Each endpoint
 * checks the caller's role on the business process through the access guard before returning data.
 * For Get, GetAuditTrail and Cancel, the session is loaded first so that its business process id
 * is known, so an unknown id yields 404 before any permission check. Session records are projected
 * to DTOs through MafAgentRunDtoMapper.
 */
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.BusinessProcesses;
using WelveLia.AI.Services.Intelligence.Maf;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// API MAF agent runtime на <c>/api/v1/agent-runs</c>: запуск прогона, получение деталей,
/// audit trail, отмена и список прогонов бизнес-процесса.
/// </summary>
[ApiController]
[Authorize]
[ActionAccessByPermission("ModuleProcessAnalyticsPrefixModuleActionsViewKey")]
[Route("api/v1/agent-runs")]
[Tags("Agent Skills API (MAF)")]
[HandleBusinessProcessLicenseException]
public sealed class MafAgentRunsController : ControllerBase
{
    /// <summary>
    /// Used directly only for the audit-entry and per-process list queries; single-session reads
    /// and writes go through the agent service instead.
    /// </summary>
    private readonly AiDbContext _aiDbContext;
    private readonly IBusinessProcessAccessGuard _accessGuard;
    private readonly IMafAgentService _mafAgentService;
    private readonly ILogger<MafAgentRunsController> _logger;

    public MafAgentRunsController(
        AiDbContext aiDbContext,
        IBusinessProcessAccessGuard accessGuard,
        IMafAgentService mafAgentService,
        ILogger<MafAgentRunsController> logger)
    {
        _aiDbContext       = aiDbContext;
        _accessGuard       = accessGuard;
        _mafAgentService   = mafAgentService;
        _logger            = logger;
    }

    #region Start

    /// <summary>
    /// Запускает MAF-based agent run. <see cref="StartAgentRunInput.SkillId"/>
    /// маппится на agent identity не напрямую, потому что MAF-based runners обслуживают
    /// identity с суффиксом <c>-maf</c> (например, <c>observability-advisor-maf</c>).
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Start(
        [FromQuery] Guid businessProcessId,
        [FromBody] StartAgentRunInput input,
        CancellationToken cancellationToken)
    {
        // Access is checked before input validation, so a caller without the Editor role gets
        // Forbid even when SkillId or EntryPoint is empty. This uses HasAccessAsync, not the
        // IgnoringLicense variant used by Cancel and the list endpoint.
        if (!await _accessGuard.HasAccessAsync(User, businessProcessId, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        if (string.IsNullOrWhiteSpace(input.SkillId))
        {
            return BadRequest(new { error = "SkillId обязателен" });
        }

        if (string.IsNullOrWhiteSpace(input.EntryPoint))
        {
            return BadRequest(new { error = "EntryPoint обязателен" });
        }

        var userId = new UserDto(User).Id;
        // SkillId из legacy контракта (`observability-advisor`,
        // `root-cause-investigation`) → MAF agent identity (`*-maf`).
        var agentId = NormalizeAgentId(input.SkillId);

        try
        {
            var session = await _mafAgentService.StartAsync(new MafAgentStartInput
            {
                AgentId = agentId,
                BusinessProcessId = businessProcessId,
                ActorUserId = userId,
                EntryPoint = input.EntryPoint,
                TriggerPayload = input.TriggerPayload,
                IdempotencyToken = input.IdempotencyToken
            }, cancellationToken);

            // session.AgentId is logged alongside the request, so the log shows the normalized
            // -maf identity rather than the SkillId the client sent.
            _logger.LogInformation(
                "MAF.Start: {SessionId} agent={AgentId} BP={BusinessProcessId} user={UserId}",
                session.Id, session.AgentId, businessProcessId, userId);

            return Ok(MafAgentRunDtoMapper.ToDetails(session));
        }
        catch (InvalidOperationException ex) when (ex is not BusinessProcessLicenseNotAssignedException)
        {
            // An InvalidOperationException from the service becomes a 400 carrying its message.
            // The licence exception is excluded by the filter and propagates out of the action to
            // the class-level HandleBusinessProcessLicenseException attribute.
            return BadRequest(new { error = ex.Message });
        }
    }

    #endregion

    #region READ

    /// <summary>
    /// Получить деталь прогона по Id.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken cancellationToken)
    {
        // The session must be fetched before the access check because the business process id
        // comes from the stored record, not from the request.
        var session = await _mafAgentService.GetAsync(id, cancellationToken);
        if (session is null)
        {
            return NotFound(new { error = "AgentRun не найден" });
        }

        // Reading a run needs only the Reader role, while starting and cancelling need Editor.
        if (!await _accessGuard.HasAccessAsync(User, session.BusinessProcessId, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        return Ok(MafAgentRunDtoMapper.ToDetails(session));
    }

    /// <summary>
    /// Получить полный audit trail одного прогона.
    /// </summary>
    [HttpGet("{id:guid}/audit")]
    public async Task<IActionResult> GetAuditTrail(Guid id, CancellationToken cancellationToken)
    {
        var session = await _mafAgentService.GetAsync(id, cancellationToken);
        if (session is null)
        {
            return NotFound(new { error = "AgentRun не найден" });
        }

        if (!await _accessGuard.HasAccessAsync(User, session.BusinessProcessId, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // Entries are sorted by Sequence so the trail comes back in recorded order; AsNoTracking
        // keeps this read-only query out of the change tracker.
        var entries = await _aiDbContext.AgentRunAuditEntries
            .AsNoTracking()
            .Where(entry => entry.AgentSessionId == id)
            .OrderBy(entry => entry.Sequence)
            .ToListAsync(cancellationToken);

        // PayloadJson is parsed into a JsonNode so the payload is serialized as nested JSON rather
        // than as an escaped string; a null payload stays null.
        var dto = entries.Select(entry => new AgentRunAuditEntryDto(
            Sequence: entry.Sequence,
            Timestamp: entry.Timestamp,
            EntryType: entry.EntryType,
            ToolName: entry.ToolName,
            ModelId: entry.ModelId,
            Provider: entry.Provider,
            Payload: entry.PayloadJson is null ? null : JsonNode.Parse(entry.PayloadJson)
        ));

        return Ok(dto);
    }

    /// <summary>
    /// Запросить отмену прогона. Пустая причина заменяется на <c>Cancelled by user</c>.
    /// </summary>
    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(
        Guid id,
        [FromBody] CancelAgentRunInput input,
        CancellationToken cancellationToken)
    {
        var session = await _mafAgentService.GetAsync(id, cancellationToken);
        if (session is null)
        {
            return NotFound(new { error = "AgentRun не найден" });
        }

        // Cancel requires Editor but goes through the IgnoringLicense variant of the guard, unlike
        // Start.
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, session.BusinessProcessId, AccessRole.Editor, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // A null, empty or whitespace-only reason, for example "  ", is replaced by "Cancelled by
        // user" before being passed to the service; the updated session returned by CancelAsync is
        // what the response shows.
        var result = await _mafAgentService.CancelAsync(id, string.IsNullOrWhiteSpace(input.Reason) ? "Cancelled by user" : input.Reason, cancellationToken);
        return Ok(MafAgentRunDtoMapper.ToDetails(result));
    }

    /// <summary>
    /// Список недавних прогонов для бизнес-процесса (последние 100).
    /// </summary>
    [RequireLicensedBusinessProcess]
    [HttpGet("/api/v1/business-processes/{businessProcessId:guid}/agent-runs")]
    public async Task<IActionResult> ListByBusinessProcess(
        [LicenseEntityId] Guid businessProcessId,
        CancellationToken cancellationToken)
    {
        // The route starts with a slash, so it is absolute and does not sit under the controller's
        // api/v1/agent-runs prefix. The action-level RequireLicensedBusinessProcess attribute
        // takes the business process id from the parameter marked LicenseEntityId.
        if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, businessProcessId, AccessRole.Reader, HttpContext.RequestAborted))
        {
            return Forbid();
        }

        // Newest runs come first by StartedAt, and Take(100) caps the list; older runs of the
        // process are not reachable through this endpoint.
        var sessions = await _aiDbContext.AgentSessions
            .AsNoTracking()
            .Where(rec => rec.BusinessProcessId == businessProcessId)
            .OrderByDescending(rec => rec.StartedAt)
            .Take(100)
            .ToListAsync(cancellationToken);

        return Ok(sessions.Select(MafAgentRunDtoMapper.ToSummary));
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Legacy skill identity → новый MAF agent identity, чтобы один и тот же UI/test entry point
    /// попадал в <c>-maf</c>-runners.
    /// </summary>
    private static string NormalizeAgentId(string skillId) => skillId switch
    {
        "observability-advisor" => "observability-advisor-maf",
        "root-cause-investigation" => "root-cause-investigation-maf",
        _ => skillId
    };

    #endregion
}

/// <summary>
/// Маппинг между persistence-сущностью MAF <see cref="AgentSessionRecord"/> и DTO контроллера.
/// </summary>
internal static class MafAgentRunDtoMapper
{
    /// <summary>
    /// Maps the record's AgentId to SkillId and ParentSessionId to ParentRunId, so clients keep the
    /// legacy field names. CurrentPhase is always null, and the narrative is shortened by
    /// SummarizeNarrative.
    /// </summary>
    public static AgentRunSummaryDto ToSummary(AgentSessionRecord record) => new(
        Id: record.Id,
        BusinessProcessId: record.BusinessProcessId,
        SkillId: record.AgentId,
        EntryPoint: record.EntryPoint,
        ParentRunId: record.ParentSessionId,
        Depth: record.Depth,
        Status: record.Status,
        CurrentPhase: null,
        StartedAt: record.StartedAt,
        CompletedAt: record.CompletedAt,
        DurationMs: record.DurationMs,
        IterationsCount: record.IterationsCount,
        ToolCallsCount: record.ToolCallsCount,
        NarrativeSummary: SummarizeNarrative(record.FinalText));

    /// <summary>
    /// Full projection used by Start, Get and Cancel: SessionJson is exposed as ScratchpadJson, and
    /// OutcomeJson is built from FinalText rather than read from storage. CurrentPhase is always
    /// null here as well.
    /// </summary>
    public static AgentRunDetailsDto ToDetails(AgentSessionRecord record) => new(
        Id: record.Id,
        BusinessProcessId: record.BusinessProcessId,
        ActorUserId: record.ActorUserId,
        SkillId: record.AgentId,
        EntryPoint: record.EntryPoint,
        IdempotencyToken: record.IdempotencyToken,
        ParentRunId: record.ParentSessionId,
        Depth: record.Depth,
        Status: record.Status,
        CurrentPhase: null,
        ScratchpadJson: record.SessionJson,
        OutcomeJson: BuildOutcomeJson(record.FinalText),
        Error: record.Error,
        StartedAt: record.StartedAt,
        UpdatedAt: record.UpdatedAt,
        CompletedAt: record.CompletedAt,
        DurationMs: record.DurationMs,
        LlmInputTokens: record.LlmInputTokens,
        LlmOutputTokens: record.LlmOutputTokens,
        LlmCacheReadTokens: record.LlmCacheReadTokens,
        LlmCacheWriteTokens: record.LlmCacheWriteTokens,
        IterationsCount: record.IterationsCount,
        ToolCallsCount: record.ToolCallsCount,
        ModelId: record.ModelId,
        ModelProvider: record.ModelProvider,
        ModelVersion: record.ModelVersion,
        InstructionsHash: record.InstructionsHash,
        ConfidenceScore: record.ConfidenceScore);

    private static string? SummarizeNarrative(string? text)
    {
        // Blank or whitespace-only text gives a null summary rather than an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Text of 280 characters or fewer is returned unchanged; a 500-character text becomes its
        // first 280 characters plus an ellipsis, 281 characters in total.
        return text.Length <= 280 ? text : text[..280] + "…";
    }

    private static string? BuildOutcomeJson(string? finalText)
    {
        // With no final text, OutcomeJson is null instead of an object with an empty narrative.
        if (string.IsNullOrWhiteSpace(finalText))
        {
            return null;
        }

        // Минимальное представление результата прогона: narrative без уверенности и без артефактов.
        return JsonSerializer.Serialize(new
        {
            narrative = finalText,
            confidence = (double?)null,
            artifacts = Array.Empty<object>(),
            proposedActions = Array.Empty<object>(),
            memoryCitations = Array.Empty<object>()
        });
    }
}
