/*
 * Turns the recorded process runs of one task-recording project into statistics that a language
 * model uses to propose or check improvement hypotheses, then stores the hypotheses it returns.
 * CreateLlmPromptAsync loads the project's processes with their actions and derives duration
 * percentiles, per-action metrics, outliers and per-user comparisons. It packs these, with earlier
 * hypothesis titles, into a Russian prompt. CreateConfirmationPromptAsync rebuilds a smaller set
 * of the same figures so the model can check one stored hypothesis. SaveNewHypotheses writes
 * returned hypotheses whose titles are not already stored for the project, and every spread figure
 * comes from CalculateStdDev.
 */
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.AI.Services;
using WelveLia.Application.DTOs.ProcessAnalysis;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Hypothesis;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Services.TaskMining;

/// <summary>
/// Supplies the task-mining specific parts (queries, prompt contents and saving) to the generic
/// hypothesis workflow of the base class, keyed by project Guid.
/// </summary>
public class TaskMiningHypothesisService : BaseHypothesisService<TaskMiningHypothesis, Guid>
{
    /// <summary>
    /// Payload for the hypothesis generation prompt; its property names are the ones
    /// GetEnhancedPrompt refers to, so renaming one leaves the prompt text describing a field that
    /// no longer exists.
    /// </summary>
    private class LlmContext : BaseLlmContext
    {
        public required string ProcessName { get; set; }
        public required int TotalProcessInstances { get; set; }
        public required int UniqueUsers { get; set; }
        public required int TotalActionsExecuted { get; set; }
        /// <summary>
        /// Sum of all action durations, not of process durations, rounded to one decimal.
        /// </summary>
        public required double TotalProcessTimeMinutes { get; set; }

        // Распределение длительности
        public required DurationDistributionDto DurationDistribution { get; set; }

        // Детализация по действиям
        public required List<ActionMetricDto> ActionMetrics { get; set; }

        // Аномалии
        public required List<AnomalyDto> Anomalies { get; set; }

        // Сравнение пользователей
        public required List<UserComparisonDto> UserComparison { get; set; }
    }

    /// <summary>
    /// Smaller payload for checking one hypothesis: the hypothesis text plus the duration
    /// distribution and action metrics, without anomalies or user comparison.
    /// </summary>
    private class ConfirmationLlmContext : BaseLlmContext
    {
        public required string HypothesisTitle { get; set; }
        public required string HypothesisJustification { get; set; }
        public required string HypothesisRecommendation { get; set; }
        public required int TotalProcessInstances { get; set; }
        public required DurationDistributionDto DurationDistribution { get; set; }
        public required List<ActionMetricDto> ActionMetrics { get; set; }
    }

    // DTOs для передачи в LLM

    public class DurationDistributionDto
    {
        /// <summary>
        /// All values are in minutes rounded to one decimal; percentiles are picked by index from
        /// the sorted list, not interpolated.
        /// </summary>
        public double MinMinutes { get; set; }
        public double P25Minutes { get; set; }
        public double MedianMinutes { get; set; }
        public double P75Minutes { get; set; }
        public double P95Minutes { get; set; }
        public double MaxMinutes { get; set; }
        public double StdDevMinutes { get; set; }
    }

    public class ActionMetricDto
    {
        /// <summary>
        /// Actions are grouped by this name, so actions with the same name in different processes
        /// are merged into one metric.
        /// </summary>
        public string ActionName { get; set; } = null!;
        public int ExecutionCount { get; set; }
        /// <summary>
        /// Average, minimum and maximum are rounded to two decimals; total time and percentage to
        /// one.
        /// </summary>
        public double AvgDurationMinutes { get; set; }
        public double MinDurationMinutes { get; set; }
        public double MaxDurationMinutes { get; set; }
        public double TotalTimeSpentMinutes { get; set; }
        /// <summary>
        /// Share of the summed duration of every action in the project, e.g. 30 of 120 minutes
        /// gives 25.0.
        /// </summary>
        public double PercentOfTotalProcessTime { get; set; }
        public double AvgEventsCount { get; set; }
        // Вариативность (коэффициент вариации)
        public double DurationVariability { get; set; }
    }

    public class AnomalyDto
    {
        public string Type { get; set; } = null!; // "long_duration", "extra_actions", "missing_actions"
        public string Description { get; set; } = null!;
        /// <summary>
        /// Action names of the process in start order joined with arrows.
        /// </summary>
        public string? ActionsSequence { get; set; }
        /// <summary>
        /// String form of the process's TaskRecorderId, null when the process has none.
        /// </summary>
        public string? UserId { get; set; }
    }

    public class UserComparisonDto
    {
        public string UserId { get; set; } = null!;
        public int ProcessCount { get; set; }
        public double AvgDurationMinutes { get; set; }
        public double AvgActionsCount { get; set; }
        /// <summary>
        /// Name of the action with the highest average duration for this user; null when the user's
        /// processes have no actions.
        /// </summary>
        public string? SlowestAction { get; set; }
    }

    /// <summary>
    /// All dependencies are handed to the base class, which exposes the database context, clock and
    /// localizer used below.
    /// </summary>
    public TaskMiningHypothesisService(
        PSDatabaseContext dbContext,
        IDateTimeProvider dateTimeProvider,
        ILLMService llmService,
        IMapper mapper,
        IStringLocalizer<SharedResource> localizer)
        : base(dbContext, dateTimeProvider, llmService, mapper, localizer)
    {
    }

    protected override IQueryable<TaskMiningHypothesis> FilterByProject(Guid projectId)
    {
        // Hypotheses belonging to the project, identified by TaskRecorderProjectId.
        return _dbContext.TaskRecorderHypotheses
            .Where(h => h.TaskRecorderProjectId == projectId);
    }

    protected override async Task<LlmPrompt> CreateLlmPromptAsync(Guid projectId, CancellationToken cancellationToken)
    {
        // Получаем проект и его процессы с действиями
        var project = await _dbContext.TaskRecorderProjects
            .FirstOrDefaultAsync(p => p.Id == projectId, cancellationToken);

        // The filtered Include loads each process's actions already ordered by start time.
        var processes = await _dbContext.UniversalRecorderProcesses
            .Include(p => p.ProcessActions.OrderBy(a => a.StartEventTime))
            .Where(p => p.TaskRecorderProjectId == projectId)
            .ToListAsync(cancellationToken);

        // With no processes every statistic below would have nothing to average or index, so the
        // call fails with a localized not-found error instead.
        if (processes.Count == 0)
        {
            throw new NotFoundException(_localizer["ProcessesInProjectNotFound"]);
        }

        var allActions = processes.SelectMany(p => p.ProcessActions).ToList();
        // Action time in minutes summed over every process; it is the denominator for each
        // action's percentage share.
        var totalProcessTime = allActions.Sum(a => (a.EndEventTime - a.StartEventTime).TotalMinutes);

        // 1. Распределение длительности
        var durationDistribution = CalculateDurationDistribution(processes);

        // 2. Детализация по действиям
        var actionMetrics = CalculateActionMetrics(allActions, totalProcessTime);

        // 3. Аномалии
        var anomalies = DetectAnomalies(processes);

        // 4. Сравнение пользователей
        var userComparison = CalculateUserComparison(processes);

        // Условия - предыдущие гипотезы
        var previousHypotheses = await _dbContext.TaskRecorderHypotheses
            .Where(h => h.TaskRecorderProjectId == projectId)
            .Select(h => new PreviousHypothesisDto(h.Title, h.IsApproved ?? false))
            .ToListAsync(cancellationToken);

        // If the project row is missing, the name of the first loaded process is used instead.
        // UniqueUsers counts distinct TaskRecorderId values, and all processes without one count
        // together as a single value.
        var context = new LlmContext
        {
            ProcessName = project?.Name ?? processes.First().Name,
            TotalProcessInstances = processes.Count,
            UniqueUsers = processes.Select(p => p.TaskRecorderId).Distinct().Count(),
            TotalActionsExecuted = allActions.Count,
            TotalProcessTimeMinutes = Math.Round(totalProcessTime, 1),
            DurationDistribution = durationDistribution,
            ActionMetrics = actionMetrics,
            Anomalies = anomalies,
            UserComparison = userComparison,
            PreviousHypotheses = previousHypotheses,
        };

        // Previous hypothesis titles travel in the context with their approval state, a null
        // IsApproved being sent as false, so the prompt can ask the model not to repeat them.
        var task = GetEnhancedPrompt();

        return new LlmPrompt
        {
            Language = "ru",
            Context = context,
            Task = task,
        };
    }

    private DurationDistributionDto CalculateDurationDistribution(List<Domain.TaskRecorder.Entities.UniversalRecorderProcess> processes)
    {
        // Process durations converted from seconds to minutes and sorted ascending, so indexes map
        // to percentiles.
        var durations = processes.Select(p => p.DurationInSeconds / 60.0).OrderBy(d => d).ToList();
        var count = durations.Count;

        // Indexes truncate toward zero: with 10 processes P25 is element 2, the median element 5,
        // P75 element 7 and P95 element 9, the maximum. With one process every field is that
        // single value and StdDev is 0.
        return new DurationDistributionDto
        {
            MinMinutes = Math.Round(durations.First(), 1),
            P25Minutes = Math.Round(durations[(int)(count * 0.25)], 1),
            MedianMinutes = Math.Round(durations[count / 2], 1),
            P75Minutes = Math.Round(durations[(int)(count * 0.75)], 1),
            P95Minutes = Math.Round(durations[(int)(count * 0.95)], 1),
            MaxMinutes = Math.Round(durations.Last(), 1),
            StdDevMinutes = Math.Round(CalculateStdDev(durations), 1),
        };
    }

    private List<ActionMetricDto> CalculateActionMetrics(
        List<Domain.TaskRecorder.Entities.UniversalRecorderLogAction> allActions,
        double totalProcessTime)
    {
        return allActions
            .GroupBy(a => a.Name)
            .Select(g =>
            {
                // Per-action durations in minutes from the action's own start and end times.
                var durations = g.Select(a => (a.EndEventTime - a.StartEventTime).TotalMinutes).ToList();
                var totalTime = durations.Sum();

                // DurationVariability is the coefficient of variation in percent: durations of 1
                // and 3 minutes give a deviation of 1 over an average of 2, so 50.0. A single
                // execution gives 0.
                return new ActionMetricDto
                {
                    ActionName = g.Key,
                    ExecutionCount = g.Count(),
                    AvgDurationMinutes = Math.Round(durations.Average(), 2),
                    MinDurationMinutes = Math.Round(durations.Min(), 2),
                    MaxDurationMinutes = Math.Round(durations.Max(), 2),
                    TotalTimeSpentMinutes = Math.Round(totalTime, 1),
                    PercentOfTotalProcessTime = Math.Round((totalTime / totalProcessTime) * 100, 1),
                    AvgEventsCount = Math.Round(g.Average(a => a.EventsCount), 1),
                    DurationVariability = Math.Round(
                        (CalculateStdDev(durations) / durations.Average()) * 100,
                        1) // Коэффициент вариации %
                };
            })
            .OrderByDescending(x => x.TotalTimeSpentMinutes)
            .ToList();
    }

    /// <summary>
    /// Finds two kinds of outliers, each capped at ten entries: processes that ran too long and
    /// processes with unusually many or few actions. Long runs come first in the result.
    /// </summary>
    private List<AnomalyDto> DetectAnomalies(List<Domain.TaskRecorder.Entities.UniversalRecorderProcess> processes)
    {
        var anomalies = new List<AnomalyDto>();

        // 1. Аномально долгие процессы (> 2 std dev от среднего)
        var avgDuration = processes.Average(p => p.DurationInSeconds);
        // Computed on seconds; the threshold is converted to minutes only for the description
        // text.
        var stdDev = CalculateStdDev(processes.Select(p => (double)p.DurationInSeconds).ToList());
        // Example: nine runs of 60 s and one of 600 s give an average of 114 and a deviation of
        // 162, so the threshold is 438 s (7.3 min) and only the 600 s run is reported. When all
        // durations are equal the deviation is 0 and nothing exceeds the average.
        var durationThreshold = avgDuration + 2 * stdDev;

        // Longest runs first, so the cap of ten keeps the most extreme cases.
        var longProcesses = processes
            .Where(p => p.DurationInSeconds > durationThreshold)
            .OrderByDescending(p => p.DurationInSeconds)
            .Take(10)
            .Select(p => new AnomalyDto
            {
                Type = "long_duration",
                Description = $"Процесс длился {p.DurationInSeconds / 60.0:F1} мин (ожидаемый максимум: {durationThreshold / 60.0:F1} мин)",
                ActionsSequence = string.Join(" → ", p.ProcessActions.OrderBy(a => a.StartEventTime).Select(a => a.Name)),
                UserId = p.TaskRecorderId?.ToString()
            });
        anomalies.AddRange(longProcesses);

        // 2. Процессы с необычным количеством действий
        var avgActions = processes.Average(p => p.ProcessActions.Count);
        // Action counts per process, using the same population standard deviation as the
        // durations.
        var actionsStdDev = CalculateStdDev(processes.Select(p => (double)p.ProcessActions.Count).ToList());

        // A process is flagged when its count differs from the average by more than two deviations
        // in either direction; these are kept in loading order, not sorted by how far they
        // deviate. The type depends on whether the count is above or below the average.
        var actionOutliers = processes
            .Where(p => Math.Abs(p.ProcessActions.Count - avgActions) > 2 * actionsStdDev)
            .Take(10)
            .Select(p => new AnomalyDto
            {
                Type = p.ProcessActions.Count > avgActions ? "extra_actions" : "missing_actions",
                Description = $"Количество действий: {p.ProcessActions.Count} (среднее: {avgActions:F1})",
                ActionsSequence = string.Join(" → ", p.ProcessActions.OrderBy(a => a.StartEventTime).Select(a => a.Name)),
                UserId = p.TaskRecorderId?.ToString()
            });
        anomalies.AddRange(actionOutliers);

        return anomalies;
    }

    /// <summary>
    /// Builds one row per recorder, ignoring processes without a TaskRecorderId.
    /// </summary>
    private List<UserComparisonDto> CalculateUserComparison(List<Domain.TaskRecorder.Entities.UniversalRecorderProcess> processes)
    {
        var userGroups = processes
            .Where(p => p.TaskRecorderId.HasValue)
            .GroupBy(p => p.TaskRecorderId!.Value)
            .ToList();

        // A comparison needs at least two recorders; otherwise an empty list is sent.
        if (userGroups.Count < 2)
        {
            return new List<UserComparisonDto>();
        }

        // Rows are ordered by average duration ascending, so the fastest recorder comes first.
        return userGroups
            .Select(g => new UserComparisonDto
            {
                UserId = g.Key.ToString(),
                ProcessCount = g.Count(),
                AvgDurationMinutes = Math.Round(g.Average(p => p.DurationInSeconds) / 60.0, 1),
                AvgActionsCount = Math.Round(g.Average(p => p.ProcessActions.Count), 1),
                SlowestAction = g
                    .SelectMany(p => p.ProcessActions)
                    .GroupBy(a => a.Name)
                    .OrderByDescending(ag => ag.Average(a => (a.EndEventTime - a.StartEventTime).TotalMinutes))
                    .FirstOrDefault()?.Key
            })
            .OrderBy(x => x.AvgDurationMinutes)
            .ToList();
    }

    /// <summary>
    /// Population standard deviation, dividing by the count: values 1 and 3 have average 2, squared
    /// deviations 1 and 1, mean 1, result 1. Fewer than two values give 0, which also keeps
    /// single-item groups from producing a spread.
    /// </summary>
    private static double CalculateStdDev(List<double> values)
    {
        if (values.Count < 2)
        {
            return 0;
        }

        var avg = values.Average();
        var sumOfSquares = values.Average(v => Math.Pow(v - avg, 2));
        return Math.Sqrt(sumOfSquares);
    }

    private static string GetEnhancedPrompt()
    {
        // Instruction text in Russian: sets the model's role, describes the DurationDistribution,
        // ActionMetrics, Anomalies and UserComparison inputs, and asks for hypotheses with Title,
        // Justification and Recommendation within stated length limits, prioritized by effect and
        // not repeating PreviousHypotheses.
        return "## Роль\r\n" +
            "Ты - эксперт по оптимизации бизнес-процессов (BPM), специализирующийся на Task Mining и автоматизации.\r\n" +
            "\r\n" +
            "## Контекст\r\n" +
            "Анализируются экземпляры одного бизнес-процесса, записанные через Task Mining.\r\n" +
            "Это реальные выполнения процесса разными пользователями.\r\n" +
            "Цель - найти возможности для оптимизации, стандартизации и автоматизации.\r\n" +
            "\r\n" +
            "## Входные данные включают:\r\n" +
            "- **DurationDistribution**: Распределение длительности (Min, P25, Median, P75, P95, Max, StdDev) - показывает вариативность\r\n" +
            "- **ActionMetrics**: Метрики по каждому действию (время, доля от общего времени, вариативность)\r\n" +
            "- **Anomalies**: Обнаруженные аномальные случаи (слишком долгие, с лишними/пропущенными действиями)\r\n" +
            "- **UserComparison**: Сравнение эффективности между пользователями\r\n" +
            "\r\n" +
            "## Задача\r\n" +
            "Сгенерируй ЦЕННЫХ гипотез, которые можно использовать для принятия бизнес-решений.\r\n" +
            "\r\n" +
            "### ФОРМАТ ВЫВОДА:\r\n" +
            "\r\n" +
            "Для каждой гипотезы предоставь:\r\n" +
            "- **Title**: Краткое, название (до 100 символов). \r\n" +
            "- **Justification**: Обоснование (до 1000 символов)\r\n" +
            "- **Recommendation**: Конкретные шаги для реализации (до 1000 символов)\r\n" +
            "\r\n" +
            "### ВАЖНО:\r\n" +
            "- НЕ повторяй гипотезы из списка PreviousHypotheses\r\n" +
            "- Приоритизируй гипотезы по потенциальному эффекту";
    }

    /// <summary>
    /// Loads the processes of the hypothesis's own project so the model checks the hypothesis
    /// against current data.
    /// </summary>
    protected override async Task<LlmPrompt> CreateConfirmationPromptAsync(
        TaskMiningHypothesis hypothesis,
        CancellationToken cancellationToken)
    {
        // Получаем данные процесса для контекста проверки
        var processes = await _dbContext.UniversalRecorderProcesses
            .Include(p => p.ProcessActions.OrderBy(a => a.StartEventTime))
            .Where(p => p.TaskRecorderProjectId == hypothesis.TaskRecorderProjectId)
            .ToListAsync(cancellationToken);

        // Same guard as in CreateLlmPromptAsync, since the distribution and metrics need at least
        // one process.
        if (processes.Count == 0)
        {
            throw new NotFoundException(_localizer["ProcessesInProjectNotFound"]);
        }

        var allActions = processes.SelectMany(p => p.ProcessActions).ToList();
        var totalProcessTime = allActions.Sum(a => (a.EndEventTime - a.StartEventTime).TotalMinutes);

        // Earlier hypotheses are left empty because the model judges this single hypothesis, not a
        // new list.
        var context = new ConfirmationLlmContext
        {
            HypothesisTitle = hypothesis.Title,
            HypothesisJustification = hypothesis.Justification,
            HypothesisRecommendation = hypothesis.Recommendation,
            TotalProcessInstances = processes.Count,
            DurationDistribution = CalculateDurationDistribution(processes),
            ActionMetrics = CalculateActionMetrics(allActions, totalProcessTime),
            PreviousHypotheses = [], // Не нужно для подтверждения
        };

        // Asks whether the data support the hypothesis, whether the recommendation is actionable
        // and whether the effect is measurable. The answer goes into IsApproved, with a refined
        // recommendation or the reason for rejection placed in Recommendation.
        var task = "## Задача\r\n" +
            "Проверь гипотезу на обоснованность, используя предоставленные данные о процессе.\r\n" +
            "\r\n" +
            "## Критерии оценки:\r\n" +
            "1. **Подтверждается ли гипотеза данными?** - Есть ли в метриках подтверждение проблемы/возможности?\r\n" +
            "2. **Реализуема ли рекомендация?** - Достаточно ли конкретна и применима?\r\n" +
            "3. **Измерим ли эффект?** - Можно ли будет отследить результат?\r\n" +
            "\r\n" +
            "## Ответ:\r\n" +
            "- Если гипотеза обоснована данными → IsApproved = true, предложи уточненную рекомендацию\r\n" +
            "- Если данные не подтверждают гипотезу → IsApproved = false, объясни почему в Recommendation";

        return new LlmPrompt
        {
            Language = "ru",
            Context = context,
            Task = task,
        };
    }

    protected override async Task SaveNewHypotheses(
        IEnumerable<HypothesisDto> fromLlm,
        Guid projectId,
        CancellationToken cancellationToken)
    {
        // An empty result returns before any database query.
        if (!fromLlm.Any())
        {
            return;
        }

        // Получаем существующие гипотезы для дедупликации
        var existingTitles = await _dbContext.TaskRecorderHypotheses
            .Where(h => h.TaskRecorderProjectId == projectId)
            .Select(h => h.Title.ToLower())
            .ToListAsync(cancellationToken);

        // Создаем сущности из DTO, фильтруем дубликаты
        var hypothesesToSave = fromLlm
            .Where(h => !existingTitles.Contains(h.Title.ToLower()))
            .Select(h => new TaskMiningHypothesis
            {
                Title = h.Title,
                Justification = h.Justification,
                Recommendation = h.Recommendation,
                IsAI = true,
                TaskRecorderProjectId = projectId,
                CreatedOn = _dateTimeProvider.UtcNow
            })
            .ToList();

        // SaveChangesAsync runs only when at least one new hypothesis remains after deduplication;
        // each saved row is marked as AI-made and stamped with the provider's UTC time.
        if (hypothesesToSave.Any())
        {
            _dbContext.TaskRecorderHypotheses.AddRange(hypothesesToSave);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
