/*
 * Carries out the AdjustSla action by reading stepId and maxDuration from the request's JSON
 * parameters, checking that stepId is a Guid and that maxDuration is an ISO 8601 duration between
 * 1 minute and 30 days, and then loading the step with its SLA. An existing SLA is overwritten and
 * a missing one is created, both with a warning threshold at 80% of the new duration. Bad input
 * returns a failed ActionResult instead of throwing, while database errors propagate to the
 * caller.
 */
using System.Text.Json;
using System.Xml;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using ActionRequest = WelveLia.AI.Models.Graph.PigActionRequest;
using ActionResult = WelveLia.AI.Services.Discovery.Actions.ActionResult;

namespace WelveLia.AI.Services.Discovery.Actions.Executors;

/// <summary>
/// Обновляет SLA (максимальную длительность) для шага процесса.
/// Параметры: { "stepId": "...", "maxDuration": "PT2H30M" }
/// Формат maxDuration — ISO 8601 (XML duration).
/// </summary>
public sealed class AdjustSlaExecutor : IActionExecutor
{
    /// <summary>Минимально допустимая длительность SLA: 1 минута.</summary>
    private static readonly TimeSpan MinDuration = TimeSpan.FromMinutes(1);

    /// <summary>Максимально допустимая длительность SLA: 30 дней.</summary>
    private static readonly TimeSpan MaxDuration = TimeSpan.FromDays(30);

    private readonly AiDbContext _dbContext;
    private readonly ILogger<AdjustSlaExecutor> _logger;

    public AdjustSlaExecutor(AiDbContext dbContext, ILogger<AdjustSlaExecutor> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// The dispatcher builds its executor map with ToDictionary on this value, so a second executor
    /// with the same ActionType makes its constructor throw.
    /// </summary>
    public string ActionType => "AdjustSla";

    /// <summary>
    /// Notify is not Approve, so when a request leaves Tier empty the dispatcher saves it as
    /// Pending and runs this executor straight away.
    /// </summary>
    public string DefaultTier => ActionTier.Notify;

    public string Description => "Обновить SLA (максимальную длительность) для шага процесса на основе обнаруженных отклонений";

    public string ParametersDescription => "stepId (string, обязательный) — ID шага процесса; maxDuration (string, обязательный) — новая максимальная длительность в ISO 8601 (например PT2H30M)";

    public async Task<ActionResult> ExecuteAsync(
        ActionRequest request,
        CancellationToken cancellationToken)
    {
        // 1. Парсим параметры — stepId и maxDuration обязательны.
        Dictionary<string, string> parameters;
        try
        {
            // Values must be JSON strings: {"stepId": 5} throws JsonException and is reported as
            // invalid JSON, while the literal null yields an empty dictionary and then fails the
            // stepId check.
            parameters = JsonSerializer.Deserialize<Dictionary<string, string>>(request.ParametersJson)
                  ?? new Dictionary<string, string>();
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Невалидный JSON параметров для AdjustSla");
            return new ActionResult(false, "Невалидный JSON параметров");
        }

        if (!parameters.TryGetValue("stepId", out var stepIdValue) || !Guid.TryParse(stepIdValue, out var stepId))
            return new ActionResult(false, "Отсутствует или невалидный параметр: stepId");

        if (!parameters.TryGetValue("maxDuration", out var maxDurationValue))
            return new ActionResult(false, "Отсутствует обязательный параметр: maxDuration");

        // 2. Валидируем maxDuration формат и ограничения.
        TimeSpan maxDuration;
        try
        {
            // Parses XML Schema durations, so PT2H30M becomes 2 hours 30 minutes; text that does
            // not parse throws FormatException, handled below.
            maxDuration = XmlConvert.ToTimeSpan(maxDurationValue);
        }
        catch (FormatException)
        {
            return new ActionResult(false, $"Невалидный формат длительности: {maxDurationValue}. Ожидается ISO 8601 (например PT2H30M)");
        }

        // Both bounds are inclusive: PT1M and P30D pass, PT59S and P31D fail, and a negative
        // duration such as -PT1H fails the lower bound.
        if (maxDuration < MinDuration || maxDuration > MaxDuration)
            return new ActionResult(false, $"Длительность должна быть от 1 минуты до 30 дней. Получено: {maxDurationValue}");

        // 3. Загружаем шаг процесса и его SLA.
        var step = await _dbContext.PigProcessSteps
        .Include(processStep => processStep.SlaDefinition)
        .FirstOrDefaultAsync(processStep => processStep.Id == stepId, cancellationToken);

        if (step == null)
            return new ActionResult(false, $"Шаг с Id {stepId} не найден");

        // 4. Обновляем существующий SLA — если нет, создаём новый.
        if (step.SlaDefinition != null)
        {
            var oldDuration = step.SlaDefinition.MaxDuration;
            step.SlaDefinition.MaxDuration = maxDuration;
            // The warning fires at 80% of the limit, computed in integer ticks: for PT2H30M, 150
            // minutes gives a threshold of 120 minutes.
            step.SlaDefinition.WarningThreshold = TimeSpan.FromTicks(maxDuration.Ticks * 80 / 100);
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("SLA обновлён для шага {StepName}: {Old} → {New}", step.Name, oldDuration, maxDuration);
            return new ActionResult(true, $"SLA обновлён для шага \"{step.Name}\": {oldDuration} → {maxDuration}");
        }

        // 5. Создаём новый SLA для шага, у которого его не было.
        var newSla = new PigSLADefinition
        {
            ProcessStepId = stepId,
            MaxDuration = maxDuration,
            WarningThreshold = TimeSpan.FromTicks(maxDuration.Ticks * 80 / 100),
        };

        // The new SLA is linked to the step only through ProcessStepId, whose step the lookup
        // above has already found.
        _dbContext.Set<PigSLADefinition>().Add(newSla);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("SLA создан для шага {StepName}: {Duration}", step.Name, maxDuration);
        return new ActionResult(true, $"SLA создан для шага \"{step.Name}\": max {maxDuration}");
    }
}
