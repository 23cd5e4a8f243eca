/*
 * Adds HTTP POST actions to the partial ProcessIntelligenceApiController that simulate what-if
 * interventions and scenario plans over the event traces of a discovery pipeline run. Each action
 * that gets past its request checks finds the run by contextId and requires Reader access to the
 * run's business process. It then loads "Case" traces from the OCEL event store and the smallest
 * case-duration KPI target, passes them to a simulation service, and shapes the result into
 * anonymous JSON objects. The single-insert endpoint and the composite-plan endpoint both build a
 * ScenarioPlan and share ExecuteScenarioPlanAsync, which validates the plan, runs it and stores
 * the projected traces under a returned scenario id. The what-if path has its own load timeout,
 * while the scenario path charges a per-user rate limiter.
 */
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Intelligence.Scenario;
using WelveLia.ApiControllers.Intelligence.Dto;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Models;
using WelveLia.Mining.Models.WhatIf;
using WelveLia.Services.BusinessProcesses;
using WelveLia.Shared.Enums;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Extensions;

namespace WelveLia.ApiControllers;

public partial class ProcessIntelligenceApiController
{
	/// <summary>
	/// Response order: 404 for an unknown run, 403 without Reader access, 400 for a bad
	/// intervention, 503 when trace loading exceeds WhatIfLoadTimeout, 204 when no traces exist,
	/// otherwise 200 with baseline and projected metrics.
	/// </summary>
	[HttpPost]
	[ActionName("whatif")]
	public async Task<IActionResult> RunWhatIf(
		[FromQuery] Guid contextId,
		[FromBody] WhatIfRequest request,
		CancellationToken cancellationToken)
	{
		var run = await _aiDbContext.DiscoveryPipelineRuns
			.AsNoTracking()
			.FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);
		if (run is null)
		{
			return NotFound();
		}
		// The access check runs only after the run is found, because the business process id comes
		// from the run.
		if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, AccessRole.Reader, cancellationToken))
		{
			return Forbid();
		}

		// Interventions with a blank Type or Activity are dropped silently rather than rejected,
		// and a null request or a null list gives an empty list.
		var interventions = (request?.Interventions ?? Array.Empty<WhatIfInterventionInput>())
			.Where(item => !string.IsNullOrWhiteSpace(item.Type) && !string.IsNullOrWhiteSpace(item.Activity))
			.ToList();
		// Contains uses default string equality, which is case-sensitive, so "Speed-up" is
		// rejected with 400 and only these exact spellings pass.
		var allowedTypes = new[] { "speed-up", "eliminate", "reduce-rework" };
		foreach (var item in interventions)
		{
			if (!allowedTypes.Contains(item.Type))
			{
				return BadRequest(new { error = $"Неизвестный тип интервенции: '{item.Type}'" });
			}
			// double.IsFinite rejects NaN and both infinities, so only real numbers reach
			// WhatIfIntervention.
			if (!double.IsFinite(item.Value))
			{
				return BadRequest(new { error = "Значение интервенции должно быть конечным числом" });
			}
		}
		var modelInterventions = interventions
			.Select(item => new WhatIfIntervention(item.Type, item.Activity, item.Value))
			.ToList();
		// The fixed UTC window is deliberately wide, so the build covers the whole event history
		// rather than a selected period.
		var fastWindowStart = new System.DateTime(2000, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
		var fastWindowEnd = new System.DateTime(2100, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

		// Декларируемый бюджет интерактивного расчёта «что если». Сверх него журнал слишком
		// велик для интерактивного расчёта.
		using var loadCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		IReadOnlyList<EventTrace> traces;
		try
		{
			// The timeout is set on the linked source, so either the client's token or this timer
			// cancels the load.
			loadCts.CancelAfter(WhatIfLoadTimeout);
			traces = await WindowTraceBuilder.BuildAsync(
				_ocelEventStore, run.BusinessProcessId, fastWindowStart, fastWindowEnd, "Case", 5_000_000, loadCts.Token);
		}
		catch (OperationCanceledException) when (loadCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
		{
			return StatusCode(StatusCodes.Status503ServiceUnavailable, new
			{
				error = "Расчёт «что если» превысил лимит времени: журнал слишком велик для интерактивного расчёта"
			});
		}
		// If the window holds no traces, the request returns 204 No Content and the simulation is
		// never called.
		if (traces.Count == 0)
		{
			return NoContent();
		}

		// Ascending order makes the smallest case-duration target win when several exist; with
		// none, null (no SLA) is passed on.
		var caseDurationTargetHours = await _aiDbContext.BusinessProcessKpiTargets
			.Where(target => target.BusinessProcessId == run.BusinessProcessId && target.Kind == "case-duration")
			.Select(target => (double?)target.TargetValue)
			.OrderBy(value => value)
			.FirstOrDefaultAsync(cancellationToken);
		// The caseDurationTargetHours value may be null, which means the process has no
		// case-duration SLA.
		var result = _whatIfService.Simulate(traces, new WhatIfScenario(modelInterventions), caseDurationTargetHours);
		return Ok(ProjectWhatIfResponse(result));
	}

	/// <summary>
	/// Projects the simulation result into camelCase JSON fields, using the same metrics shape for
	/// baseline and projected so clients can compare them field by field.
	/// </summary>
	private static object ProjectWhatIfResponse(WhatIfResult result)
	{
		return new
		{
			savedHours = result.SavedHours,
			slaBreachReduction = result.SlaBreachReduction,
			baseline = ProjectWhatIfMetrics(result.Baseline),
			projected = ProjectWhatIfMetrics(result.Projected),
			evidence = result.Evidence.Select(item => new { label = item.Label, value = item.Value })
		};
	}

	/// <summary>
	/// Проецирует метрики «что если» в машиночитаемые числа.
	/// </summary>
	private static object ProjectWhatIfMetrics(WhatIfMetrics metrics)
	{
		return new
		{
			medianCaseHours = metrics.MedianCaseHours,
			p95CaseHours = metrics.P95CaseHours,
			totalCaseHours = metrics.TotalCaseHours,
			slaBreaches = metrics.SlaBreaches,
			caseCount = metrics.CaseCount
		};
	}

	/// <summary>
	/// Wraps one InsertSequenceStep into a plan, so this single-insert form and the composite
	/// scenario-plan endpoint share the same validation and execution path.
	/// </summary>
	[HttpPost]
	[ActionName("scenario")]
	public async Task<IActionResult> RunScenario([FromQuery] Guid contextId, [FromBody] ScenarioRequest request, [FromServices] IScenarioService scenarioService, [FromServices] IScenarioProjectionStore projectionStore, [FromServices] IntelligenceRateLimiter rateLimiter, CancellationToken cancellationToken)
	{
		// All three activity names are required; the duration fields, CatchRate,
		// ReworkLoopActivity and FromDateUtc are optional.
		if (request is null || string.IsNullOrWhiteSpace(request.FromActivity) || string.IsNullOrWhiteSpace(request.ToActivity) || string.IsNullOrWhiteSpace(request.NewActivity))
		{
			return BadRequest(new { error = "Нужны FromActivity, ToActivity и NewActivity" });
		}

		// DurationModeHours — основное поле; при его отсутствии берутся DurationMinHours/DurationMaxHours.
		var effectiveMode = request.DurationModeHours
			?? request.DurationMinHours
			?? request.DurationMaxHours
			?? 0;
		// Each missing bound falls back to the effective mode. For example, with mode null, min 2
		// and max 5, the mode becomes 2, giving 2/2/5. With only max 5, all three become 5. With
		// none set, all three are 0.
		var plan = new ScenarioPlan(new[]
		{
			(ScenarioStep)new InsertSequenceStep(
				request.FromActivity,
				request.ToActivity,
				new[]
				{
					new NewStep(
						request.NewActivity,
						request.DurationMinHours ?? effectiveMode,
						effectiveMode,
						request.DurationMaxHours ?? effectiveMode,
						request.CatchRate,
						request.ReworkLoopActivity)
				},
				request.FromDateUtc)
		});

		return await ExecuteScenarioPlanAsync(contextId, plan, scenarioService, projectionStore, rateLimiter, cancellationToken);
	}

	/// <summary>
	/// Serialises a plan back to a kind-tagged JSON shape. Step types other than insert and exclude
	/// throw InvalidOperationException rather than being skipped.
	/// </summary>
	private static object ProjectScenarioPlan(ScenarioPlan plan)
	{
		return new
		{
			steps = plan.Steps.Select(step => step switch
			{
				InsertSequenceStep insert => (object)new
				{
					kind = "insert",
					fromActivity = insert.FromActivity,
					toActivity = insert.ToActivity,
					fromDateUtc = insert.FromDateUtc,
					newSteps = insert.NewSteps.Select(newStep => new { name = newStep.Name, durationMinHours = newStep.DurationMinHours, durationModeHours = newStep.DurationModeHours, durationMaxHours = newStep.DurationMaxHours, catchRate = newStep.CatchRate, reworkLoopActivity = newStep.ReworkLoopActivity })
				},
				ExcludeActivityStep exclude => new { kind = "exclude", activity = exclude.Activity },
				_ => throw new InvalidOperationException($"Неизвестный тип операции плана: {step.GetType().Name}")
			})
		};
	}

	/// <summary>
	/// Резолвит проекцию сценария по scenarioId либо возвращает 410 Gone, если проекция истекла.
	/// </summary>
	private IActionResult TryResolveProjection(IScenarioProjectionStore store, string scenarioId, out IReadOnlyList<EventTrace> traces)
	{
		// On success this returns null and fills traces, so the caller proceeds only when the
		// result is null. On expiry it returns 410 with an empty trace list.
		try
		{
			traces = store.Get(scenarioId);
			return null!;
		}
		catch (ScenarioProjectionExpiredException)
		{
			traces = Array.Empty<EventTrace>();
			return StatusCode(StatusCodes.Status410Gone, new { error = "Проекция сценария истекла — пересчитайте сценарий." });
		}
	}

	/// <summary>
	/// Общий путь расчёта сценарного плана (атомарный и композитный): загружает исходные данные,
	/// валидирует план по известным активностям, рассчитывает сценарий и материализует его проекцию.
	/// </summary>
	private async Task<IActionResult> ExecuteScenarioPlanAsync(Guid contextId, ScenarioPlan plan, IScenarioService scenarioService, IScenarioProjectionStore projectionStore, IntelligenceRateLimiter rateLimiter, CancellationToken cancellationToken)
	{
		// A non-null denied result is the 404, 403 or 429 response. In that case run and traces
		// are placeholders and must not be used.
		var (run, traces, caseDurationTargetHours, denied) = await LoadScenarioInputsAsync(contextId, rateLimiter, cancellationToken);
		if (denied is not null)
		{
			return denied;
		}

		// Known activities are the distinct activity names in the loaded traces, compared by exact
		// ordinal match, so "Review" and "review" count as two different activities.
		var knownActivities = traces.SelectMany(trace => trace.Events.Select(activityEvent => activityEvent.ActivityName)).Distinct(StringComparer.Ordinal).ToList();
		var validation = ScenarioPlanValidator.Validate(plan, knownActivities);
		if (!validation.Ok)
		{
			return BadRequest(new { error = validation.Error });
		}

		// Only the validator's canonical plan, not the request-built plan, is run and
		// materialized, so the stored projection matches what was simulated.
		var result = scenarioService.RunPlan(traces, validation.Canonical!, caseDurationTargetHours, run.BusinessProcessId);
		// The scenario id returned to the client keys the projected traces in the store, which
		// TryResolveProjection later reads back.
		var scenarioId = projectionStore.Materialize(contextId, validation.Canonical!, result.ProjectedTraces);
		return Ok(ProjectScenarioResponse(result, validation.Warnings, scenarioId));
	}

	/// <summary>
	/// Исходные данные сценария: прогон (404/403), лимит пользователя (429), трассы полного span'а
	/// вида "Case" и наименьший case-duration SLA процесса.
	/// </summary>
	private async Task<(DiscoveryPipelineRun run, IReadOnlyList<EventTrace> traces, double? caseDurationTargetHours, IActionResult? denied)> LoadScenarioInputsAsync(Guid contextId, IntelligenceRateLimiter rateLimiter, CancellationToken cancellationToken)
	{
		var run = await _aiDbContext.DiscoveryPipelineRuns.AsNoTracking().FirstOrDefaultAsync(pipelineRun => pipelineRun.Id == contextId, cancellationToken);
		if (run is null)
		{
			return (null!, [], null, NotFound());
		}
		if (!await _accessGuard.HasAccessAsync(User, run.BusinessProcessId, AccessRole.Reader, cancellationToken))
		{
			return (run, [], null, Forbid());
		}
		// The limiter is charged only after the run exists and access is granted, so 404 and 403
		// requests never consume a user's quota.
		if (!rateLimiter.TryAcquire(User.GetUserId()))
		{
			return (run, [], null, StatusCode(StatusCodes.Status429TooManyRequests, new { error = "Слишком много запросов" }));
		}
		// Unlike the what-if path, this load has no extra timeout; only the client's token can
		// cancel it.
		var traces = await WindowTraceBuilder.BuildAsync(
			_ocelEventStore, run.BusinessProcessId, FullSpanWindow.FromUtc, FullSpanWindow.ToUtc(), "Case", WhatIfMaxEvents, cancellationToken);
		var caseDurationTargetHours = await _aiDbContext.BusinessProcessKpiTargets
			.Where(target => target.BusinessProcessId == run.BusinessProcessId && target.Kind == "case-duration")
			.Select(target => (double?)target.TargetValue)
			.OrderBy(value => value)
			.FirstOrDefaultAsync(cancellationToken);
		return (run, traces, caseDurationTargetHours, null);
	}

	/// <summary>
	/// Составной сценарный план: применяет список операций InsertSequence/ExcludeActivity.
	/// </summary>
	[HttpPost]
	[ActionName("scenario-plan")]
	public async Task<IActionResult> RunScenarioPlan([FromQuery] Guid contextId, [FromBody] ScenarioPlanRequest request, [FromServices] IScenarioService scenarioService, [FromServices] IScenarioProjectionStore projectionStore, [FromServices] IntelligenceRateLimiter rateLimiter, CancellationToken cancellationToken)
	{
		// Both the number of plan operations and, after mapping, the total of inserted steps are
		// capped by MaxScenarioPlanSteps. For example, two inserts of three new steps each count
		// as 2 operations and 6 inserted steps, and each count is checked against the cap.
		if (request?.Steps is null || request.Steps.Count == 0)
		{
			return BadRequest(new { error = "План пуст — добавьте хотя бы одну операцию." });
		}
		if (request.Steps.Count > MaxScenarioPlanSteps)
		{
			return BadRequest(new { error = $"Слишком много операций в плане (максимум {MaxScenarioPlanSteps})." });
		}

		ScenarioPlan plan;
		try
		{
			// Any ArgumentException raised while mapping, including the unknown-kind one, becomes
			// a 400 with its message.
			plan = MapScenarioPlan(request);
		}
		catch (System.ArgumentException ex)
		{
			return BadRequest(new { error = ex.Message });
		}
		if (plan.Steps.OfType<InsertSequenceStep>().Sum(insert => insert.NewSteps.Count) > MaxScenarioPlanSteps)
		{
			return BadRequest(new { error = $"Слишком много вставляемых шагов (максимум {MaxScenarioPlanSteps})." });
		}

		return await ExecuteScenarioPlanAsync(contextId, plan, scenarioService, projectionStore, rateLimiter, cancellationToken);
	}

	private static ScenarioPlan MapScenarioPlan(ScenarioPlanRequest request)
	{
		var steps = new List<ScenarioStep>(request.Steps.Count);
		foreach (var step in request.Steps)
		{
			// Kind is trimmed and lower-cased, so " Insert " maps to insert. A null kind switches
			// on null and falls to the default branch.
			switch (step.Kind?.Trim().ToLowerInvariant())
			{
				case "insert":
					// NewSteps: null трактуется как пустой список.
					var newSteps = (step.NewSteps ?? Array.Empty<NewStepRequest>())
						.Select(item => new NewStep(item.Name, item.DurationMinHours, item.DurationModeHours, item.DurationMaxHours, item.CatchRate, item.ReworkLoopActivity))
						.ToList();
					// Missing activity names become empty strings instead of null, leaving it to
					// ScenarioPlanValidator to reject them against the known activities.
					steps.Add(new InsertSequenceStep(step.FromActivity ?? "", step.ToActivity ?? "", newSteps, step.FromDateUtc));
					break;
				case "exclude":
					steps.Add(new ExcludeActivityStep(step.Activity ?? ""));
					break;
				default:
					throw new System.ArgumentException($"Неизвестный тип операции плана: «{step.Kind}» (ожидается insert|exclude).");
			}
		}

		return new ScenarioPlan(steps);
	}
}
