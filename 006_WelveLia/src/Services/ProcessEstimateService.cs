/*
 * Saves and reads one comprehensive process assessment per project, and builds an extended report
 * from the project's recorded data. AddFteEstimate looks up the first estimate with the request's
 * project id, then either overwrites it or inserts a new one. Both branches write an audit entry
 * before the single SaveChangesAsync. GetFteProcessEstimate returns the stored estimate with its
 * systems, or null. GetExtendedFteProcessEstimateByProjectId takes such an estimate, copies it
 * into the extended model, and adds figures from the project's actions, logs and recorder logs.
 */
namespace WelveLia.Services
{
    using Application.Exceptions;
    using Domain.TaskRecorder.Entities;
    using Infrastructure.Persistence.Context;
    using InputModels;
    using Interfaces;
    using Interfaces.Audit;
    using MapsterMapper;
    using Microsoft.EntityFrameworkCore;
    using Models.Audit;
    using Newtonsoft.Json;
    using WelveLia.Domain.Core.Audit.Enums;
    using WelveLia.ViewModels.TaskRecorder;

    /// <summary>
    /// Оценка процессов.
    /// </summary>
    /// <param name="db">База данных системы.</param>
    /// <param name="mapper">Маппер данных.</param>
    /// <param name="securityAuditService">Сервис аудита.</param>
    public class ProcessEstimateService(
        PSDatabaseContext db,
        IMapper mapper,
        ISecurityAuditService securityAuditService) : IProcessEstimateService
    {
        private readonly PSDatabaseContext _db = db;
        private readonly IMapper _mapper = mapper;
        private readonly ISecurityAuditService _securityAuditService = securityAuditService;

        /// <summary>
        /// Создание комплексного обследования.
        /// </summary>
        /// <param name="fteProcessModel">Модель комплексного обследования.</param>
        public async Task AddFteEstimate(AddFteProcessEstimateRequest fteProcessModel)
        {
            // Systems are included so the update branch can delete them. Project is included so
            // the audit message can name the project.
            var existingFteEstimate = await _db.FteProcessesEstimate
                .Include(e => e.Systems)
                .Include(fteProcessEstimate => fteProcessEstimate.Project)
                .FirstOrDefaultAsync(p => p.ProjectId == fteProcessModel.ProjectId);

            // The request is mapped before branching. In the update branch the mapped entity is
            // never attached; it only supplies values and systems.
            var mappedFteEstimate = _mapper.Map<FteProcessEstimate>(fteProcessModel);

            if (existingFteEstimate != null)
            {
                // Copying the existing key means SetValues writes an unchanged key onto the
                // tracked entity instead of changing its primary key.
                mappedFteEstimate.Id = existingFteEstimate.Id;
                // The old system rows are deleted and the mapped ones replace them, so the saved
                // estimate holds exactly the request's systems, not a merge of old and new.
                _db.RemoveRange(existingFteEstimate.Systems);
                existingFteEstimate.Systems = mappedFteEstimate.Systems;
                // SetValues copies scalar properties only. The Systems collection is handled by
                // the two lines above.
                _db.Entry(existingFteEstimate).CurrentValues.SetValues(mappedFteEstimate);

                await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
                {
                    Action = LoggableAction.Update,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "FteProcessEstimate",
                    ResourceId = existingFteEstimate.ProjectId.ToString(),
                    Message =
                        $"Updating comprehensive process assessment in project {existingFteEstimate.Project.Name}" +
                        $" ({mappedFteEstimate.ProjectId})",
                    Payload = new
                    {
                        ProjectName = existingFteEstimate.Project.Name,
                    },
                });
            }
            else
            {
                // The project is read only to name it in the audit entry. A missing project gives
                // a null name rather than an error.
                var project = await _db.TaskRecorderProjects.FirstOrDefaultAsync(x => x.Id == mappedFteEstimate.ProjectId);
                await _db.FteProcessesEstimate.AddAsync(mappedFteEstimate);

                await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>()
                {
                    Action = LoggableAction.Create,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "FteProcessEstimate",
                    ResourceId = mappedFteEstimate.ProjectId.ToString(),
                    Message =
                        $"Adding comprehensive process assessment to project {project?.Name}" +
                        $" ({mappedFteEstimate.ProjectId})",
                    Payload = new
                    {
                        ProjectName = project?.Name,
                    },
                });
            }

            // One save commits the removal, replacement or insert. The audit entries above have
            // already been written by the time it runs.
            await _db.SaveChangesAsync();
        }

        /// <summary>
        /// Получение комплексного обследования.
        /// </summary>
        /// <param name="projectId">Идентификатор проекта.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns>Комплексное обследование.</returns>
        public async Task<FteProcessEstimate?> GetFteProcessEstimate(Guid? projectId, CancellationToken cancellationToken)
        {
            // Returns null when the project has no estimate.
            var processRecord = await _db.FteProcessesEstimate
                .Include(p => p.Systems)
                .FirstOrDefaultAsync(p => p.ProjectId == projectId, cancellationToken);

            return processRecord;
        }

        /// <summary>
        /// Получить расширенное комплексное обследование по идентификатору проекта.
        /// </summary>
        /// <param name="estimate">Комплексное обследование.</param>
        /// <param name="projectId">Идентификатор проекта.</param>
        /// <param name="actionsCount">Количество действий.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <returns>Расширенное комплексное обследование.</returns>
        public async Task<ExtendedFteProcessEstimate> GetExtendedFteProcessEstimateByProjectId(
            FteProcessEstimate estimate,
            Guid? projectId,
            int? actionsCount = default,
            CancellationToken cancellationToken = default)
        {
            // The JSON round trip copies every property with a matching name from the entity into
            // the extended model. Ignore drops references that would loop back to an object
            // already being written. A null estimate serializes to "null", deserializes to null,
            // and falls back to an empty model.
            var json = JsonConvert.SerializeObject(estimate, new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            });

            var extendedFteProcessEstimate = JsonConvert.DeserializeObject<ExtendedFteProcessEstimate>(json) ??
                new ExtendedFteProcessEstimate();

            // Actions, templates and events are read untracked, so changes to them here are never
            // saved.
            var taskActions = await _db.TaskRecorderProjectActions
                .Where(x => x.ProjectId == projectId)
                .Include(x => x.Templates)
                .ThenInclude(x => x.Events)
                .AsNoTracking()
                .AsSplitQuery()
                .ToListAsync(cancellationToken);

            var mappedTaskActions = _mapper.Map<List<TaskRecorderProjectActionViewModel>>(taskActions);
            // A missing project aborts the whole report with NotFoundException, while a missing
            // estimate does not.
            var project = await _db.TaskRecorderProjects
                                .Include(x => x.Logs)
                                .ThenInclude(x => x.LogEvents)
                                .Include(x => x.Logs)
                                .ThenInclude(x => x.Nodes)
                                .AsNoTracking()
                                .AsSplitQuery()
                                .FirstOrDefaultAsync(x => x.Id == projectId, cancellationToken) ??
                                throw new NotFoundException("Project not found");

            var universalRecorderLogs = await _db.UniversalRecorderLogs
                .Where(x => x.ProjectId == projectId)
                .Include(x => x.Recorders)
                .ToListAsync(cancellationToken);

            foreach (var taskAction in mappedTaskActions)
            {
                // For each log that has nodes for this action, the mean node cost is divided by
                // the log's hours and by 3600, and the results are summed. Example: costs 30 and
                // 90 in a two-hour log give 120/2 = 60, 60/2 = 30, 30/3600 ≈ 0.0083333.
                var sumSeconds = project.Logs
                    .Where(x => x.Nodes.Any(c => c.ActionId == taskAction.Id))
                    .Sum(x => x.Nodes.Where(y => y.ActionId == taskAction.Id).Sum(y => y.SecondsCost) / x.Nodes.Where(y => y.ActionId == taskAction.Id).Count() / x.LogDuration.TotalHours / 3600);

                // Rounding to five places turns 0.0083333 into 0.00833. A null sum becomes 0.
                taskAction.PsuEstimate = double.Round(sumSeconds ?? 0, 5);

                // This runs as one database query per action, over every log of the project.
                taskAction.TotalCount = _db.TaskRecorderProjectLogs
                    .Where(x => x.TaskRecordProjectId == projectId)
                    .Sum(x => x.Nodes.Count(c => c.ActionId == taskAction.Id));

                // This stores the mean SecondsCost of the action's nodes over all project logs,
                // with null costs counted as 0, and 0 for an action without nodes.
                taskAction.AverageTimeSeconds = taskAction.TotalCount == 0 ? 0 : _db.TaskRecorderProjectLogs
                    .Where(x => x.TaskRecordProjectId == projectId)
                    .Sum(x => x.Nodes.Where(c => c.ActionId == taskAction.Id).Sum(c => c.SecondsCost ?? 0)) / taskAction.TotalCount;
            }

            // The project estimate is the sum of the per-action estimates, with null treated as 0.
            extendedFteProcessEstimate.PsuEstimate = mappedTaskActions.Sum(x => x.PsuEstimate) ?? 0;
            // A NaN or infinite fact value is reported as 0.
            extendedFteProcessEstimate.PsuFact = float.IsNaN(project.PsuFact) || float.IsInfinity(project.PsuFact) ? 0 : project.PsuFact;
            // This comes from the caller, not from the number of actions loaded above.
            extendedFteProcessEstimate.ActionsCount = actionsCount ?? 0;
            // This is an unweighted mean of the per-action averages: actions averaging 10 and 30
            // seconds give 20, whatever their node counts. With no actions it is 0, because
            // Average would throw on an empty list.
            extendedFteProcessEstimate.AverageTime = mappedTaskActions.Count != 0
                ? mappedTaskActions.Average(x => x.AverageTimeSeconds)
                : 0;
            // Recorder names are deduplicated across all of the project's universal recorder logs.
            extendedFteProcessEstimate.FactExecutors = universalRecorderLogs
                .SelectMany(x => x.Recorders.Select(c => c.Name))
                .Distinct()
                .ToList();

            // Only events with a marked node and a process name count. The names are deduplicated
            // and sorted ascending.
            extendedFteProcessEstimate.FactSystems = project.Logs
                .SelectMany(x => x.LogEvents)
                .Where(x => x.MarkedEventNodeId != null && x.ProcessName != null)
                .Select(x => x.ProcessName!)
                .Distinct()
                .Order()
                .ToList();

            return extendedFteProcessEstimate;
        }
    }
}
