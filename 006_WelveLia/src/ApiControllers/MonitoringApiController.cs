/*
 * Manages comparison-monitoring rules and their alerts, reading and saving AiDbContext directly
 * through EF Core. Each guarded action first settles the owning business process, from the query
 * or from the loaded rule or alert, and asks IBusinessProcessAccessGuard for Reader or Editor
 * before doing any work. Rule writes run ValidateInput, then ValidateConditions, then ApplyInput,
 * which copies the input and clears fields that the chosen mode does not use. Deletion only sets
 * Status to "Archived", which GetRules filters out and UpdateRule refuses. Pause and resume go
 * through SetStatusAsync to the entity's TryChangeStatus. The field registry has no guard call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Comparison;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Comparison.Monitoring;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.ApiControllers;

/// <summary>
/// Мониторинг сравнений: правила, алерты. Тонкий CRUD и жизненный цикл.
/// Доступ — как к сравнению модели: права на бизнес-процесс, лицензия Pro.
/// </summary>
[ApiController]
[RequireFeature("process_mining_module")]
[ProLicensedResource]
[Authorize]
[HandleBusinessProcessLicenseException]
[Route("api/v0/monitoring")]
[Tags("Process Comparison Monitoring API")]
[ActionAccessByPermission("ModuleProcessAnalyticsPrefixModuleActionsViewKey")]
public class MonitoringApiController(
	AiDbContext aiDbContext,
	IBusinessProcessAccessGuard accessGuard) : ControllerBase
{
	/// <summary>
	/// Reading needs AccessRole.Reader on the business process. Every write in this controller needs
	/// AccessRole.Editor. The feature flag, Pro licence and view permission on the class apply to
	/// all actions.
	/// </summary>
	[HttpGet("rules")]
	public async Task<IActionResult> GetRules([FromQuery] Guid businessProcessId)
	{
		// The guard runs before any query. A caller without Reader gets 403 and no rule data.
		if (!await accessGuard.HasAccessAsync(User, businessProcessId, AccessRole.Reader, HttpContext.RequestAborted))
		{
			return Forbid();
		}

		// Any status other than "Archived" is returned, so both active and paused rules appear,
		// newest CreatedAt first and without paging.
		var rules = await aiDbContext.ComparisonRules
			.Where(rule => rule.BusinessProcessId == businessProcessId && rule.Status != "Archived")
			.OrderByDescending(rule => rule.CreatedAt)
			.ToListAsync(HttpContext.RequestAborted);
		return Ok(rules);
	}

	[HttpPost("rules")]
	public async Task<IActionResult> CreateRule([FromQuery] Guid businessProcessId, [FromBody] ComparisonRuleInput input)
	{
		if (!await accessGuard.HasAccessAsync(User, businessProcessId, AccessRole.Editor, HttpContext.RequestAborted))
		{
			return Forbid();
		}

		// The ?? chain checks conditions only if the scalar fields pass, and reports only the
		// first error. For example, a bad trigger plus empty conditionsJson returns only the
		// trigger message.
		var error = ValidateInput(input) ?? ValidateConditions(input.ConditionsJson);
		if (error != null)
		{
			return BadRequest(new { error });
		}

		// Id, owner (from the caller's claims), Source, Status and both timestamps are set here.
		// ApplyInput never touches them, so the request body cannot set them.
		var rule = new ComparisonRule
		{
			Id = Guid.NewGuid(),
			BusinessProcessId = businessProcessId,
			OwnerUserId = new UserDto(User).Id,
			Source = "User",
			Status = "Active",
			CreatedAt = DateTime.UtcNow,
			UpdatedAt = DateTime.UtcNow
		};
		ApplyInput(rule, input);
		aiDbContext.ComparisonRules.Add(rule);
		await aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
		return Ok(rule);
	}

	[HttpPut("rules/{id:guid}")]
	public async Task<IActionResult> UpdateRule(Guid id, [FromBody] ComparisonRuleInput input)
	{
		// The rule is loaded before the guard because the business process to check comes from the
		// stored rule, not from the request.
		var rule = await aiDbContext.ComparisonRules.FirstOrDefaultAsync(item => item.Id == id, HttpContext.RequestAborted);
		if (rule == null)
		{
			return NotFound(new { error = "Правило не найдено" });
		}

		if (!await accessGuard.HasAccessAsync(User, rule.BusinessProcessId, AccessRole.Editor, HttpContext.RequestAborted))
		{
			return Forbid();
		}

		// This comes after the access check, so a caller without Editor gets 403 rather than this
		// 400.
		if (rule.Status == "Archived")
		{
			return BadRequest(new { error = "Архивированное правило изменить нельзя" });
		}

		var error = ValidateInput(input) ?? ValidateConditions(input.ConditionsJson);
		if (error != null)
		{
			return BadRequest(new { error });
		}

		// Only the input fields and UpdatedAt change. CreatedAt, OwnerUserId, Source and Status
		// keep their stored values.
		ApplyInput(rule, input);
		rule.UpdatedAt = DateTime.UtcNow;
		await aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
		return Ok(rule);
	}

	[HttpDelete("rules/{id:guid}")]
	public async Task<IActionResult> ArchiveRule(Guid id)
	{
		var rule = await aiDbContext.ComparisonRules.FirstOrDefaultAsync(item => item.Id == id, HttpContext.RequestAborted);
		if (rule == null)
		{
			return NotFound(new { error = "Правило не найдено" });
		}

		if (!await accessGuard.HasAccessAsync(User, rule.BusinessProcessId, AccessRole.Editor, HttpContext.RequestAborted))
		{
			return Forbid();
		}

		// This is a soft delete, and the row and its alerts stay. There is no check for an already
		// archived rule, so repeating the call also returns 200.
		rule.Status = "Archived";
		rule.UpdatedAt = DateTime.UtcNow;
		await aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
		return Ok();
	}

	[HttpPost("rules/{id:guid}/pause")]
	public Task<IActionResult> PauseRule(Guid id) => SetStatusAsync(id, "Paused", "Active");

	[HttpPost("rules/{id:guid}/resume")]
	public Task<IActionResult> ResumeRule(Guid id) => SetStatusAsync(id, "Active", "Paused");

	private async Task<IActionResult> SetStatusAsync(Guid id, string newStatus, string expectFrom)
	{
		var rule = await aiDbContext.ComparisonRules.FirstOrDefaultAsync(item => item.Id == id, HttpContext.RequestAborted);
		if (rule == null)
		{
			return NotFound(new { error = "Правило не найдено" });
		}

		if (!await accessGuard.HasAccessAsync(User, rule.BusinessProcessId, AccessRole.Editor, HttpContext.RequestAborted))
		{
			return Forbid();
		}

		var result = rule.TryChangeStatus(newStatus, expectFrom);
		if (!result.Success)
		{
			return BadRequest(new { error = result.Error });
		}

		// Changes are saved only when TryChangeStatus succeeds. A failed transition returns 400
		// with the entity's error text.
		await aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
		return Ok();
	}

	[HttpGet("alerts")]
	public async Task<IActionResult> GetAlerts([FromQuery] Guid ruleId)
	{
		var rule = await aiDbContext.ComparisonRules.FirstOrDefaultAsync(item => item.Id == ruleId, HttpContext.RequestAborted);
		if (rule == null)
		{
			return NotFound(new { error = "Правило не найдено" });
		}

		// The rule is found whatever its status, so alerts of an archived rule can still be read.
		if (!await accessGuard.HasAccessAsync(User, rule.BusinessProcessId, AccessRole.Reader, HttpContext.RequestAborted))
		{
			return Forbid();
		}

		// Every alert of the rule is returned, newest TriggeredAt first, with no paging.
		var alerts = await aiDbContext.ComparisonRuleAlerts
			.Where(alert => alert.ComparisonRuleId == ruleId)
			.OrderByDescending(alert => alert.TriggeredAt)
			.ToListAsync(HttpContext.RequestAborted);
		return Ok(alerts);
	}

	[HttpGet("alerts/{id:guid}")]
	public async Task<IActionResult> GetAlert(Guid id)
	{
		var alert = await aiDbContext.ComparisonRuleAlerts.FirstOrDefaultAsync(item => item.Id == id, HttpContext.RequestAborted);
		if (alert == null)
		{
			return NotFound(new { error = "Алерт не найден" });
		}

		// Access is checked against the BusinessProcessId stored on the alert itself, without
		// loading its rule.
		if (!await accessGuard.HasAccessAsync(User, alert.BusinessProcessId, AccessRole.Reader, HttpContext.RequestAborted))
		{
			return Forbid();
		}

		return Ok(alert);
	}

	[HttpPost("alerts/{id:guid}/acknowledge")]
	public async Task<IActionResult> AcknowledgeAlert(Guid id)
	{
		var alert = await aiDbContext.ComparisonRuleAlerts.FirstOrDefaultAsync(item => item.Id == id, HttpContext.RequestAborted);
		if (alert == null)
		{
			return NotFound(new { error = "Алерт не найден" });
		}

		if (!await accessGuard.HasAccessAsync(User, alert.BusinessProcessId, AccessRole.Editor, HttpContext.RequestAborted))
		{
			return Forbid();
		}

		// Acknowledging again is harmless. It needs Editor, not just Reader.
		alert.Acknowledged = true;
		await aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);
		return Ok();
	}

	/// <summary>Реестр полей diff для UI конструктора условий.</summary>
	[HttpGet("field-registry")]
	public IActionResult GetFieldRegistry()
	{
		// Only the class-level attributes apply here. The registry values are returned as they
		// are.
		return Ok(ComparisonDiffFieldRegistry.Fields.Values);
	}

	private static string? ValidateInput(ComparisonRuleInput input)
	{
        // Trigger, baselineMode, notify and severity must each be a member of its All set. The
        // first one that fails decides the message.
        if (!ComparisonRuleTrigger.All.Contains(input.Trigger))
        {
			return $"Недопустимый trigger: {input.Trigger}";
		}

		if (!ComparisonBaselineMode.All.Contains(input.BaselineMode))
		{
			return $"Недопустимый baselineMode: {input.BaselineMode}";
		}

		if (!ComparisonRuleNotify.All.Contains(input.Notify))
		{
			return $"Недопустимый notify: {input.Notify}";
		}

		if (!ComparisonRuleSeverity.All.Contains(input.Severity))
		{
			return $"Недопустимый severity: {input.Severity}";
		}

		// Zero passes, so only negative cooldowns are refused.
		if (input.CooldownHours < 0)
		{
			return "cooldownHours не может быть отрицательным";
		}

		// Schedule fields are required only when Trigger is "Scheduled". For example, Scheduled
		// with interval "daily" and WindowDays 0 fails the windowDays check.
		if (input.Trigger == "Scheduled")
		{
			if (input.ScheduleInterval == null || !ComparisonScheduleInterval.All.Contains(input.ScheduleInterval))
			{
				return "Для Scheduled нужен scheduleInterval: hourly, daily или weekly";
			}

			if (input.WindowDays is null or < 1)
			{
				return "Для Scheduled нужен windowDays ≥ 1";
			}
		}

		// A Pinned baseline needs a snapshot id. ApplyInput keeps that id only in this mode.
		if (input.BaselineMode == "Pinned" && !input.PinnedBaselineSnapshotId.HasValue)
		{
			return "Для baselineMode=Pinned нужен pinnedBaselineSnapshotId";
		}

        // "Both" must pass this check and the chat check below, so it needs a channel id and a
        // conversation id.
        if (input.Notify == "Channel"
			|| input.Notify == "Both")
        {
			if (input.NotificationChannelId is null)
			{
				return "Для доставки в webhook-канал нужен notificationChannelId";
			}
		}

		if (input.Notify == "Chat"
			|| input.Notify == "Both")
		{
			if (input.ConversationId is null)
			{
				return "Для доставки в чат нужен conversationId";
			}
		}

		return null;
	}

	private static string? ValidateConditions(string conditionsJson)
	{
		List<ComparisonRuleCondition>? conditions;
		try
		{
			// JsonOptions reads property names in camelCase. Malformed JSON returns a message
			// instead of throwing.
			conditions = System.Text.Json.JsonSerializer.Deserialize<List<ComparisonRuleCondition>>(conditionsJson, JsonOptions);
		}
		catch (System.Text.Json.JsonException)
		{
			return "conditionsJson не разобран";
		}

		// The literal "null" and an empty array "[]" both end up here.
		if (conditions == null || conditions.Count == 0)
		{
			return "Нужно хотя бы одно условие";
		}

		var validation = ComparisonDiffFieldRegistry.Validate(conditions);
		if (!validation.IsValid)
		{
			// All registry errors are joined with "; " into a single message.
			return string.Join("; ", validation.Errors);
		}

		return null;
	}

	private static void ApplyInput(ComparisonRule rule, ComparisonRuleInput input)
	{
		rule.Name = input.Name;
		rule.Description = input.Description;
		rule.Trigger = input.Trigger;
		// Schedule fields and the pinned snapshot are cleared when their mode is off, so switching
		// mode drops stale values. Channel and conversation ids are copied as given whatever
		// Notify is.
		rule.ScheduleInterval = input.Trigger == "Scheduled" ? input.ScheduleInterval : null;
		rule.WindowDays = input.Trigger == "Scheduled" ? input.WindowDays : null;
		rule.BaselineMode = input.BaselineMode;
		rule.PinnedBaselineSnapshotId = input.BaselineMode == "Pinned" ? input.PinnedBaselineSnapshotId : null;
		rule.ConditionsJson = input.ConditionsJson;
		rule.Notify = input.Notify;
		rule.NotificationChannelId = input.NotificationChannelId;
		rule.ConversationId = input.ConversationId;
		rule.Severity = input.Severity;
		rule.CooldownHours = input.CooldownHours;
	}

	/// <summary>
	/// A single static options instance is shared by every ValidateConditions call.
	/// </summary>
	private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
	{
		PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
	};
}
