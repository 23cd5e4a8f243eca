/*
 * Serves the per-process HTTP endpoints for KPI thresholds, improvement recommendations, the
 * change audit log and discovery pipeline runs. Every endpoint first asks the access guard whether
 * the caller holds a role on the process, Reader for reads and Editor for writes, and returns 403
 * when it does not. The controller's own writes go through the AI database context, and each
 * request commits them with a single SaveChangesAsync; its own reads use no-tracking queries.
 * Accepting a recommendation reads the newest run's stored performance JSON to snapshot average
 * step hours per activity as a baseline. Starting a run or rebuilding the OCEL log goes through
 * the discovery launcher and then drops the narrative service cache for the process.
 */
namespace WelveLia.ApiControllers.Ai
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.EntityFrameworkCore;
    using WelveLia.AI.Models.Discovery;
    using WelveLia.AI.Persistence;
    using WelveLia.AI.Persistence.Entities;
    using WelveLia.AI.Services.BusinessProcesses;
    using WelveLia.AI.Services.Discovery;
    using WelveLia.AI.Services.Ingestion;
    using WelveLia.Infrastructure.Auth.ActionFilters;
    using WelveLia.Infrastructure.Auth.Licence;
    using WelveLia.Infrastructure.Features;
    using WelveLia.Mining.Models;
    using WelveLia.Services.BusinessProcesses;
    using WelveLia.Services.Interfaces.Core.Identity.Users;
    using WelveLia.Shared.Enums;
    using System.Text.Json;

    public partial class BusinessProcessesController : ControllerBase
    {
        // ──────────────────────────────────────────────────────────────────────
        // 2.7.3: KPI-контроль и рекомендации процесса.
        // ──────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Полная замена набора KPI-порогов процесса с проверкой входных данных.
        /// </summary>
        [HttpPut("{id:guid}/kpi-targets")]
        public async Task<IActionResult> SetKpiTargets(
            [LicenseEntityId] Guid id,
            [FromBody] KpiTargetsInput input)
        {
            // FindAsync looks the process up by primary key. The process entity is kept tracked
            // because its UpdatedAt is changed further down and saved with the targets.
            BusinessProcess? process = await _aiDbContext.BusinessProcesses.FindAsync([id], HttpContext.RequestAborted);
            if (process is null)
            {
                return NotFound(new { error = "Бизнес-процесс не найден" });
            }

            // Changing KPI targets needs the Editor role on this process; a failed check returns
            // 403 before any input is validated.
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            // A missing Targets array is treated as an empty set, so the request passes validation
            // and deletes every existing target of the process.
            IReadOnlyList<KpiTargetInput> incoming = input.Targets ?? [];
            // The whole set is checked before anything is removed, and the first invalid target
            // ends the request with 400, so bad input leaves the stored targets untouched.
            // Duplicate names are not checked, and each entry becomes its own row.
            foreach (KpiTargetInput target in incoming)
            {
                if (!WelveLia.Mining.Models.Kpi.KpiTargetKind.All.Contains(target.Kind))
                {
                    return BadRequest(new { error = $"Неизвестный тип показателя: {target.Kind}" });
                }

                if (string.IsNullOrWhiteSpace(target.Name))
                {
                    return BadRequest(new { error = "Имя показателя обязательно" });
                }

                // Zero is rejected as well as negative values, so a threshold of 0 returns 400.
                if (target.TargetValue <= 0)
                {
                    return BadRequest(new { error = $"Порог «{target.Name}» должен быть положительным" });
                }

                // An activity-duration target needs one activity, and a whitespace-only value
                // counts as missing.
                if (target.Kind == "activity-duration"
                    && string.IsNullOrWhiteSpace(target.Activity))
                {
                    return BadRequest(new { error = $"Для показателя «{target.Name}» нужно указать активность" });
                }

                // A transition-duration target needs both ends of the transition, Activity as the
                // source and ToActivity as the destination.
                if (target.Kind == "transition-duration"
                    && (string.IsNullOrWhiteSpace(target.Activity) || string.IsNullOrWhiteSpace(target.ToActivity)))
                {
                    return BadRequest(new { error = $"Для перехода «{target.Name}» нужно указать обе активности (откуда и куда)" });
                }
            }

            // Full replacement: every stored target of the process is loaded and marked for
            // deletion, the new rows are added, and one SaveChangesAsync commits both together.
            List<BusinessProcessKpiTarget> existing = await _aiDbContext.BusinessProcessKpiTargets
                .Where(target => target.BusinessProcessId == id)
                .ToListAsync(HttpContext.RequestAborted);
            _aiDbContext.BusinessProcessKpiTargets.RemoveRange(existing);

            // One timestamp is shared by CreatedAt and UpdatedAt of every new row and by the
            // process's UpdatedAt.
            DateTime now = DateTime.UtcNow;
            // Each row gets a fresh Id. Text is trimmed and blank optional fields become null; for
            // example, an Activity of "  Review " is stored as "Review", and "   " is stored as
            // null. ObjectType is never validated, only normalised this way.
            List<BusinessProcessKpiTarget> created = incoming.Select(target => new BusinessProcessKpiTarget
            {
                Id = Guid.NewGuid(),
                BusinessProcessId = id,
                Kind = target.Kind,
                Name = target.Name.Trim(),
                TargetValue = target.TargetValue,
                Activity = string.IsNullOrWhiteSpace(target.Activity) ? null : target.Activity!.Trim(),
                ToActivity = string.IsNullOrWhiteSpace(target.ToActivity) ? null : target.ToActivity!.Trim(),
                ObjectType = string.IsNullOrWhiteSpace(target.ObjectType) ? null : target.ObjectType!.Trim(),
                CreatedAt = now,
                UpdatedAt = now
            }).ToList();

            _aiDbContext.BusinessProcessKpiTargets.AddRange(created);
            process.UpdatedAt = now;

            // The deletions, insertions and the process timestamp change are all committed in this
            // one call.
            await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);

            _logger.LogInformation(
                "BusinessProcesses.SetKpiTargets: BusinessProcessId={BusinessProcessId} Count={Count} UserId={UserId}",
                id, created.Count, new UserDto(User).Id);

            // The response echoes only the newly created rows, in request order, through the same
            // projection the other target endpoints would use.
            return Ok(created.Select(ProjectKpiTarget));
        }

        /// <summary>
        /// Anonymous shape with camelCase property names. BusinessProcessId and CreatedAt are left
        /// out of the response.
        /// </summary>
        private static object ProjectKpiTarget(BusinessProcessKpiTarget target) => new
        {
            id = target.Id,
            kind = target.Kind,
            name = target.Name,
            targetValue = target.TargetValue,
            activity = target.Activity,
            toActivity = target.ToActivity,
            objectType = target.ObjectType,
            updatedAt = target.UpdatedAt
        };

        /// <summary>Список рекомендаций процесса (кроме dismissed) с прогнозным эффектом.</summary>
        [HttpGet("{id:guid}/recommendations")]
        public async Task<IActionResult> GetRecommendations([LicenseEntityId] Guid id)
        {
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            // Dismissed recommendations are filtered out in the query. The rest are sorted by
            // ExpectedBenefitHours, largest first. An id with no recommendations gives an empty
            // list rather than 404.
            List<ProcessRecommendation> items = await _aiDbContext.ProcessRecommendations
                .Where(recommendation => recommendation.BusinessProcessId == id
                    && recommendation.Status != "dismissed")
                .OrderByDescending(recommendation => recommendation.ExpectedBenefitHours)
                .AsNoTracking()
                .ToListAsync(HttpContext.RequestAborted);

            return Ok(items.Select(ProjectRecommendation));
        }

        /// <summary>Принятие рекомендации (proposed → accepted) с записью факта принято.</summary>
        [HttpPost("{id:guid}/recommendations/{recommendationId:guid}/accept")]
        public async Task<IActionResult> AcceptRecommendation(
            [LicenseEntityId] Guid id,
            Guid recommendationId)
        {
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            // The lookup matches both the recommendation id and the process id, so a
            // recommendation that belongs to another process returns 404.
            ProcessRecommendation? recommendation = await _aiDbContext.ProcessRecommendations
                .FirstOrDefaultAsync(item => item.Id == recommendationId
                    && item.BusinessProcessId == id, HttpContext.RequestAborted);
            if (recommendation is null)
            {
                return NotFound(new { error = "Рекомендация не найдена" });
            }

            // The current status is not checked, so a dismissed or already accepted recommendation
            // is also set to accepted. Acceptance time, user and UpdatedAt are overwritten with
            // this call's values.
            var acceptedAt = DateTime.UtcNow;
            recommendation.Status = "accepted";
            recommendation.AcceptedAt = acceptedAt;
            recommendation.AcceptedByUserId = new UserDto(User).Id;
            recommendation.UpdatedAt = acceptedAt;

            // 2.7.3: снапшот baseline — среднее время текущего шага по последнему
            // performance-результату; это точка отсчёта для measurement-цикла.
            if (!string.IsNullOrEmpty(recommendation.TargetActivity))
            {
                // The baseline source is the run with the latest CompletedAt among this process's
                // runs that have stored performance results.
                DiscoveryPipelineRun? lastRun = await _aiDbContext.DiscoveryPipelineRuns
                    .Where(run => run.BusinessProcessId == id
                        && run.PerformanceResultsJson != null)
                    .OrderByDescending(run => run.CompletedAt)
                    .AsNoTracking()
                    .FirstOrDefaultAsync(HttpContext.RequestAborted);

                // A missing run, empty JSON or unparsable JSON all give an empty map, and the
                // baseline fields are then left as they were.
                Dictionary<string, double> sojourns = ExtractAllSojournHours(lastRun?.PerformanceResultsJson);
                if (sojourns.Count > 0)
                {
                    // The whole map is stored with unrounded hours, for example {"Review":3.456},
                    // so later measurement can compare any activity and not only the target one.
                    recommendation.BaselineSnapshotJson = JsonSerializer.Serialize(sojourns);
                    recommendation.BaselineMetricName = "среднее время шага (ч)";
                    // lastRun is non-null here, because a non-empty map can only come from a found
                    // run's JSON.
                    recommendation.BaselineRunId = lastRun!.Id;
                    // If the target activity is absent from the run, the snapshot and run id are
                    // still stored, but BaselineValue keeps its previous value.
                    if (sojourns.TryGetValue(recommendation.TargetActivity, out double baseline))
                    {
                        // Rounded to one decimal place, so 3.456 hours is stored as 3.5.
                        recommendation.BaselineValue = Math.Round(baseline, 1);
                    }
                }
            }

            await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);

            _logger.LogInformation(
                "BusinessProcesses.AcceptRecommendation: BusinessProcessId={BusinessProcessId} RecommendationId={RecommendationId} Baseline={Baseline} UserId={UserId}",
                id, recommendationId, recommendation.BaselineValue, recommendation.AcceptedByUserId);

            return Ok(ProjectRecommendation(recommendation));
        }

        /// <summary>Отклонение рекомендации (proposed/accepted → dismissed).</summary>
        [HttpPost("{id:guid}/recommendations/{recommendationId:guid}/dismiss")]
        public async Task<IActionResult> DismissRecommendation(
            [LicenseEntityId] Guid id,
            Guid recommendationId)
        {
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            ProcessRecommendation? recommendation = await _aiDbContext.ProcessRecommendations
                .FirstOrDefaultAsync(item => item.Id == recommendationId
                    && item.BusinessProcessId == id, HttpContext.RequestAborted);
            if (recommendation is null)
            {
                return NotFound(new { error = "Рекомендация не найдена" });
            }

            // The current status is not checked, so accepted recommendations can also be
            // dismissed. The baseline and acceptance fields are kept, and GetRecommendations then
            // hides the row.
            recommendation.Status = "dismissed";
            recommendation.UpdatedAt = DateTime.UtcNow;
            await _aiDbContext.SaveChangesAsync(HttpContext.RequestAborted);

            return Ok(ProjectRecommendation(recommendation));
        }


        /// <summary>Карта «активность → среднее время шага (ч)» из performance-результата прогона.</summary>
        private static Dictionary<string, double> ExtractAllSojournHours(string? performanceJson)
        {
            // Null or empty input returns an empty map without calling the deserializer.
            if (string.IsNullOrEmpty(performanceJson))
            {
                return [];
            }

            try
            {
                PerformanceAnalysisResult? performance = JsonSerializer.Deserialize<PerformanceAnalysisResult>(performanceJson);
                // Grouping by activity before ToDictionary keeps the first entry for a repeated
                // activity name and avoids a duplicate-key exception. For example, entries for
                // Review of 2 h and 5 h give Review → 2. TotalHours turns a 90-minute TimeSpan
                // into 1.5. A JSON literal null deserialises to null and falls through to the
                // empty map.
                return performance?.ActivityPerformances
                    .GroupBy(item => item.Activity)
                    .ToDictionary(group => group.Key, group => group.First().AvgSojournTime.TotalHours)
                    ?? [];
            }
            catch (JsonException)
            {
                // Malformed JSON is treated like a run without performance data.
                return [];
            }
        }

        /// <summary>
        /// affectedCases is parsed from the stored JSON string array on every projection. The
        /// measurement fields are passed through as stored and may be null before any measurement
        /// has been made.
        /// </summary>
        private static object ProjectRecommendation(ProcessRecommendation recommendation) => new
        {
            id = recommendation.Id,
            key = recommendation.RecommendationKey,
            type = recommendation.Type,
            targetActivity = recommendation.TargetActivity,
            title = recommendation.Title,
            rationale = recommendation.Rationale,
            expectedBenefitHours = recommendation.ExpectedBenefitHours,
            affectedCases = ParseAffectedCases(recommendation.AffectedCasesJson),
            status = recommendation.Status,
            baselineValue = recommendation.BaselineValue,
            baselineMetricName = recommendation.BaselineMetricName,
            outcomeValue = recommendation.OutcomeValue,
            effectDelta = recommendation.EffectDelta,
            causalAttributableDelta = recommendation.CausalAttributableDelta,
            controlTrendDelta = recommendation.ControlTrendDelta,
            effectConfidence = recommendation.EffectConfidence,
            effectVerdict = recommendation.EffectVerdict,
            acceptedAt = recommendation.AcceptedAt,
            measuredAt = recommendation.MeasuredAt,
            updatedAt = recommendation.UpdatedAt
        };

        private static string[] ParseAffectedCases(string json)
        {
            try
            {
                // A JSON null literal gives null, which becomes an empty array; malformed JSON is
                // caught below and also gives an empty array.
                return JsonSerializer.Deserialize<string[]>(json) ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }

        // ──────────────────────────────────────────────────────────────────────
        // 2.7.0: наблюдаемость — лог изменений сущностей BP-процесса.
        // ──────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Audit-лог изменений сущностей процесса; limit ∈ (0, 1000].
        /// </summary>
        [HttpGet("{id:guid}/observability/log")]
        public async Task<IActionResult> GetObservabilityLog(
            [LicenseEntityId] Guid id,
            [FromQuery] int limit = 100)
        {
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            // The access check runs first, so a caller without Reader gets 403 even with a bad
            // limit; 0 and 1001 return 400, and the default is 100.
            if (limit <= 0 || limit > 1000)
            {
                return BadRequest(new { error = "limit ∈ (0, 1000]" });
            }

            // The log entities are returned as the service gives them, with no projection.
            IReadOnlyList<BusinessProcessObservabilityLog> log = await _observabilityService
                .GetLogAsync(id, limit, HttpContext.RequestAborted);
            return Ok(log);
        }

        // ──────────────────────────────────────────────────────────────────────
        // 2.8.0: discovery-runs процесса.
        // ──────────────────────────────────────────────────────────────────────

        /// <summary>Запускает discovery-пайплайн процесса.</summary>
        [HttpPost("{id:guid}/runs")]
        public async Task<IActionResult> StartRun(
            [LicenseEntityId] Guid id,
            [FromBody] BusinessProcessRunStartInput input)
        {
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            // The caller's id is read once and used both for the launch and for the log line.
            Guid userId = new UserDto(User).Id;
            // A null request body is allowed, and input?.MapId then passes null for the map.
            try
            {
                DiscoveryContext context = await _discoveryLauncher.StartDiscoveryAsync(
                    id,
                    userId,
                    DiscoveryTriggerSource.Manual,
                    input?.MapId,
                    HttpContext.RequestAborted);

                // После запуска кэш процесса сбрасывается, чтобы последующий fetch
                // подхватил актуальный статус контекста.
                _narrativeService.InvalidateCache(id);

                _logger.LogInformation(
                    "BusinessProcesses.StartRun: BusinessProcessId={BusinessProcessId} ContextId={ContextId} UserId={UserId}",
                    id, context.Id, userId);

                return Ok(new BusinessProcessRunStartedDto(
                    DiscoveryContextId: context.Id,
                    BusinessProcessId: id,
                    StartedAt: context.CreatedAt,
                    Status: context.Status.ToString(),
                    TriggerSource: DiscoveryTriggerSource.Manual.ToString()));
            }
            catch (ArgumentException argumentException)
            {
                // ArgumentException from the launcher, including its subclasses such as
                // ArgumentNullException, becomes a 400 with the exception message. The cache is
                // not invalidated on this path.
                return BadRequest(new { error = argumentException.Message });
            }
            catch (InvalidOperationException invalidOperationException)
            {
                // InvalidOperationException from the launcher is also reported as a 400 carrying
                // its message, and nothing is logged.
                return BadRequest(new { error = invalidOperationException.Message });
            }
        }

        /// <summary>
        /// Пересобирает OCEL event log процесса и запускает переоценку аналитики.
        /// </summary>
        [HttpPost("{id:guid}/rebuild-ocel")]
        public async Task<IActionResult> RebuildOcel([LicenseEntityId] Guid id)
        {
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Editor, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            // The rebuild is awaited before discovery starts, so the run is launched only after
            // the rebuild call has returned. This endpoint catches no exceptions, so a failure in
            // either step propagates.
            OcelRebuildResult result = await _ocelRebuildService.RebuildAsync(id, HttpContext.RequestAborted);
            // The discovery run below passes null for the map and discards the returned context,
            // so the response reports only rebuild counts.
            Guid userId = new UserDto(User).Id;
            // После перестройки OCEL запускается переоценка аналитики и
            // сбрасывается кэш процесса.
            await this._discoveryLauncher.StartDiscoveryAsync(
                id,
                userId,
                DiscoveryTriggerSource.Manual,
                null,
                HttpContext.RequestAborted);
            // The cache is dropped only after both the rebuild and the launch have returned
            // without throwing.
            this._narrativeService.InvalidateCache(id);

            _logger.LogInformation(
                "BusinessProcesses.RebuildOcel: BusinessProcessId={BusinessProcessId} Jobs={Jobs} Events={Events} UserId={UserId}",
                id, result.JobsRebuilt, result.Events, userId);

            // The response carries the counters from the rebuild result only; the new discovery
            // context id is not included.
            return Ok(new
            {
                jobsRebuilt = result.JobsRebuilt,
                events = result.Events,
                eventObjects = result.EventObjects,
                objects = result.Objects,
                relations = result.Relations
            });
        }

        /// <summary>История discovery-runs процесса, новые сверху.</summary>
        [HttpGet("{id:guid}/runs")]
        public async Task<IActionResult> ListRuns(
            [LicenseEntityId] Guid id,
            [FromQuery] int limit = 50,
            [FromQuery] DateTime? before = null)
        {
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            // limit must be between 1 and 200 inclusive; the default is 50.
            if (limit <= 0 || limit > 200)
            {
                return BadRequest(new { error = "limit ∈ (0, 200]" });
            }

            // The base query is scoped to this process, so runs of other processes never appear.
            IQueryable<DiscoveryPipelineRun> query = this._aiDbContext.DiscoveryPipelineRuns
                .AsNoTracking()
                .Where(run => run.BusinessProcessId == id);

            // before is a paging cursor: a client passes the StartedAt of the last item of a page
            // to get the next, older page. The strict less-than excludes every run whose StartedAt
            // equals the cursor.
            if (before.HasValue)
            {
                query = query.Where(run => run.StartedAt < before.Value);
            }

            // Sorting newest first and then taking the limit returns the most recent runs that
            // start before the cursor.
            List<DiscoveryPipelineRun> runs = await query
                .OrderByDescending(run => run.StartedAt)
                .Take(limit)
                .ToListAsync(HttpContext.RequestAborted);

            // Runs are mapped to summary DTOs for the list; the full card comes from GetRun.
            return Ok(runs.Select(BusinessProcessRunDtoMapper.ToSummary));
        }

        /// <summary>Полная карточка run'а в скоупе процесса — 404 для чужого / неизвестного runId.</summary>
        [HttpGet("{id:guid}/runs/{runId:guid}")]
        public async Task<IActionResult> GetRun(
            [LicenseEntityId] Guid id,
            Guid runId)
        {
            if (!await _accessGuard.HasAccessIgnoringLicenseAsync(User, id, AccessRole.Reader, HttpContext.RequestAborted))
            {
                return Forbid();
            }

            // Matching both runId and the process id means a run from another process gives the
            // same 404 as an unknown id.
            DiscoveryPipelineRun? run = await _aiDbContext.DiscoveryPipelineRuns
                .AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == runId && item.BusinessProcessId == id, HttpContext.RequestAborted);

            if (run is null)
            {
                return NotFound(new { error = "Прогон не найден в скоупе процесса" });
            }

            // Unlike the list, the full details mapping is used here.
            return Ok(BusinessProcessRunDtoMapper.ToDetails(run));
        }
    }
}
