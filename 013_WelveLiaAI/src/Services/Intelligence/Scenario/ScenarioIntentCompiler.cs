/*
 * Turns a natural-language request into either one "add a step" intent or an ordered plan of
 * insert and exclude operations by asking a chat model for structured JSON. CompileAsync and
 * CompilePlanAsync follow the same path: reject a blank utterance, get a client from
 * CreateClientAsync, send a Russian system prompt plus the prompt from BuildUserPrompt, then
 * normalise the answer. Single intents are grounded here against the activity list. Plans are
 * mapped to typed steps by MapToPlan and then checked by ScenarioPlanValidator. Failures in client
 * creation or in the model call are caught and returned with Understood false and a Russian reason
 * shown to the user.
 */
using System.Text;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>LLM output DTO: ordered insert-block operations, exclusions, or a mix.</summary>
public sealed class ScenarioPlanIntentDto
{
  /// <summary>
  /// CompilePlanAsync treats a null list and an empty list the same way, as a model answer with no
  /// operations.
  /// </summary>
  public List<ScenarioPlanOpDto>? Operations { get; set; }
}

public sealed class ScenarioPlanOpDto
{
  /// <summary>
  /// MapToPlan trims and lower-cases this and accepts only "insert" or "exclude". An operation with
  /// any other value is dropped without a warning.
  /// </summary>
  public string? Kind { get; set; }
  public string? FromActivity { get; set; }
  public string? ToActivity { get; set; }
  public List<ScenarioPlanStepDto>? NewSteps { get; set; }
  /// <summary>
  /// ParseDate turns this into a UTC DateTime. A missing or unparseable value becomes null instead
  /// of failing the plan.
  /// </summary>
  public string? FromDateUtc { get; set; }
  /// <summary>
  /// Read only for exclude operations. Insert operations use FromActivity, ToActivity and NewSteps
  /// instead.
  /// </summary>
  public string? Activity { get; set; }
}

public sealed class ScenarioPlanStepDto
{
  public string? Name { get; set; }
  /// <summary>
  /// Any of the three duration bounds may be absent. MapToPlan fills each gap from the other
  /// bounds.
  /// </summary>
  public double? DurationMinHours { get; set; }
  public double? DurationModeHours { get; set; }
  public double? DurationMaxHours { get; set; }
  public double? CatchRate { get; set; }
  public string? ReworkLoopActivity { get; set; }
}

/// <summary>
/// On failure, Plan holds no steps and Warnings is empty. Warnings come only from a successful
/// ScenarioPlanValidator result.
/// </summary>
public sealed record ScenarioPlanIntentResult(
  ScenarioPlan Plan,
  bool Understood,
  string? Reason,
  IReadOnlyList<string> Warnings);

/// <summary>Structured-output LLM call.</summary>
public sealed class ScenarioIntentCompiler : IScenarioIntentCompiler
{
  private IAiServiceFactory _aiServiceFactory;
  private ILogger<ScenarioIntentCompiler> _logger;
  /// <summary>
  /// Both limits are passed to StructuredChatCompletion on every model call, for single intents and
  /// plans alike.
  /// </summary>
  private static readonly TimeSpan LlmTimeout = TimeSpan.FromSeconds(30);
  private const int MaxOutputTokens = 600;

  /// <summary>
  /// Used only by CompileAsync. It asks for labels taken exactly from the activity list, durations
  /// in hours (days times 24), and catchRate together with reworkLoopActivity only when the user
  /// mentions returns.
  /// </summary>
  private const string SystemPrompt =
    "Ты — помощник сценариев процесса. Преобразуй запрос пользователя «добавить шаг» в JSON по схеме. " +
    "fromActivity/toActivity/reworkLoopActivity ВЫБИРАЙ ТОЧНО из списка активностей (семантически: «В работе» → реальная метка из списка). " +
    "newActivity — свободный текст (имя нового шага). " +
    "Длительность в ЧАСАХ (дни×24); если задан диапазон — заполни min/mode/max, иначе только mode. " +
    "catchRate — доля возвратов 0..1 (40% → 0.4), только если пользователь упомянул, что шаг ловит возвраты/доработки, и тогда укажи reworkLoopActivity. " +
    "Возвращай СТРОГО JSON, без пояснений.";

  /// <summary>Strict plan schema. Multiple steps are one insert op with an ordered block.</summary>
  private const string PlanSystemPrompt =
    "Ты — помощник сценариев процесса. Преобразуй запрос в JSON-ПЛАН: {\"operations\":[...]}. " +
    "Каждая операция: kind=\"insert\" (вставить блок шагов между двумя активностями) ИЛИ kind=\"exclude\" (исключить существующий шаг). " +
    "Для insert: fromActivity/toActivity — ТОЧНО из списка активностей (семантически: «В работе» → реальная метка), " +
    "newSteps — упорядоченный массив новых шагов {name, durationModeHours (часы; дни×24), опц. catchRate 0..1 и reworkLoopActivity из списка}. " +
    "Несколько шагов между одними и теми же активностями — ОДНА операция insert с несколькими newSteps. " +
    "Для exclude: activity — ТОЧНО из списка. " +
    "Возвращай СТРОГО JSON, без пояснений.";

  public ScenarioIntentCompiler(IAiServiceFactory aiServiceFactory, ILogger<ScenarioIntentCompiler> logger)
  {
    _aiServiceFactory = aiServiceFactory;
    _logger = logger;
  }

  /// <summary>
  /// Keeps two failure cases apart. A null client means no model is configured, and the reason
  /// tells the user where to set one. An exception means the service is unavailable; it is logged
  /// and reported with a softer reason.
  /// </summary>
  private async Task<(IChatClient? Client, string? Reason)> CreateClientAsync(CancellationToken cancellationToken)
  {
    try
    {
      var client = await _aiServiceFactory.CreateChatClientAsync(cancellationToken);
      return client is null
        ? (null, "ИИ не настроен — задайте модель в разделе «Управление процессами → AI Ассистент».")
        : (client, null);
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "ScenarioIntentCompiler: не удалось создать chat-client");
      return (null, "ИИ недоступен — попробуйте позже.");
    }
  }

  public async Task<ScenarioIntentResult> CompileAsync(string utterance, ScenarioIntentContext context, CancellationToken cancellationToken)
  {
    // A blank utterance returns before any client is created, so no model call is made.
    if (string.IsNullOrWhiteSpace(utterance))
    {
      return new ScenarioIntentResult(new ScenarioIntentDto(), false, "Пустой запрос.");
    }

    var (chatClient, error) = await CreateClientAsync(cancellationToken);
    if (chatClient is null)
    {
      return new ScenarioIntentResult(new ScenarioIntentDto(), false, error);
    }

    var messages = new List<ChatMessage>
    {
      new(ChatRole.System, SystemPrompt),
      new(ChatRole.User, BuildUserPrompt(utterance, context)),
    };

    ScenarioIntentDto? dto;
    try
    {
      dto = await GenerateAsync<ScenarioIntentDto>(chatClient, messages, cancellationToken);
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "ScenarioIntentCompiler: срыв LLM для «{Utterance}»", utterance);
      return new ScenarioIntentResult(new ScenarioIntentDto(), false, "Не удалось обработать запрос — попробуйте переформулировать.");
    }

    if (dto is null)
    {
      return new ScenarioIntentResult(new ScenarioIntentDto(), false, "Модель не вернула результат — переформулируйте запрос.");
    }

    // The result counts as understood only if FromActivity, ToActivity and NewActivity are all
    // still present after grounding. An unknown label yields its own reason; otherwise a generic
    // "didn't understand" reason is used.
    var validated = Validate(dto, context, out var validationError);
    var understood = !string.IsNullOrEmpty(validated.FromActivity) && !string.IsNullOrEmpty(validated.ToActivity) && !string.IsNullOrEmpty(validated.NewActivity);
    return new ScenarioIntentResult(validated, understood, understood ? null : validationError ?? "Не понял, какой шаг и куда вставить — уточните запрос.");
  }

  /// <summary>Evaluate raw model fields into a valid, grounded intent.</summary>
  private static ScenarioIntentDto Validate(ScenarioIntentDto dto, ScenarioIntentContext context, out string? reason)
  {
    // Only one unknown activity is reported, and FromActivity is checked before ToActivity. An
    // unknown rework-loop label just becomes null with no reason.
    reason = null;
    var fromActivity = CanonicalActivity(dto.FromActivity, context.AvailableActivities);
    var toActivity = CanonicalActivity(dto.ToActivity, context.AvailableActivities);
    var reworkLoop = CanonicalActivity(dto.ReworkLoopActivity, context.AvailableActivities);

    if (dto.FromActivity is not null && fromActivity is null)
    {
      reason = $"Активность «{dto.FromActivity}» не найдена на графе.";
    }
    else if (dto.ToActivity is not null && toActivity is null)
    {
      reason = $"Активность «{dto.ToActivity}» не найдена на графе.";
    }

    // NaN or infinity becomes null; other values are clamped, so 1.5 gives 1 and -0.2 gives 0. The
    // rework loop is kept only when the clamped rate is above 0, so a rate of 0 also drops the
    // loop.
    var clampedCatch = dto.CatchRate is { } c && double.IsFinite(c) ? Math.Clamp(c, 0, 1) : (double?)null;
    return new ScenarioIntentDto
    {
      FromActivity = fromActivity,
      ToActivity = toActivity,
      NewActivity = string.IsNullOrWhiteSpace(dto.NewActivity) ? null : dto.NewActivity.Trim(),
      DurationMinHours = Finite(dto.DurationMinHours),
      DurationModeHours = Finite(dto.DurationModeHours),
      DurationMaxHours = Finite(dto.DurationMaxHours),
      FromDateUtc = dto.FromDateUtc,
      CatchRate = clampedCatch,
      ReworkLoopActivity = clampedCatch is { } cr && cr > 0 ? reworkLoop : null,
    };
  }

  /// <summary>
  /// Null, NaN, infinity and negative values become null, while 0 is kept. For example, -5 gives
  /// null and 12.5 stays 12.5.
  /// </summary>
  private static double? Finite(double? value) =>
    value is { } v && double.IsFinite(v) && v >= 0 ? v : null;

  /// <summary>
  /// Returns the entry from the list rather than the model's text, so the list's casing wins. For
  /// example, " в работе " matches "В работе". If no entry matches, the result is null.
  /// </summary>
  private static string? CanonicalActivity(string? raw, IReadOnlyList<string> available)
  {
    if (string.IsNullOrWhiteSpace(raw))
    {
      return null;
    }

    return available.FirstOrDefault(activity => string.Equals(activity, raw.Trim(), StringComparison.OrdinalIgnoreCase));
  }

  private static Task<T?> GenerateAsync<T>(IChatClient chatClient, List<ChatMessage> messages, CancellationToken cancellationToken) where T : class =>
    StructuredChatCompletion.CompleteAsync<T>(chatClient, messages, LlmTimeout, MaxOutputTokens, cancellationToken);

  public async Task<ScenarioPlanIntentResult> CompilePlanAsync(string utterance, ScenarioIntentContext context, CancellationToken cancellationToken)
  {
    // One shared empty plan is returned in every failure case.
    var empty = new ScenarioPlan(Array.Empty<ScenarioStep>());
    if (string.IsNullOrWhiteSpace(utterance))
    {
      return new ScenarioPlanIntentResult(empty, false, "Пустой запрос.", Array.Empty<string>());
    }

    var (chatClient, error) = await CreateClientAsync(cancellationToken);
    if (chatClient is null)
    {
      return new ScenarioPlanIntentResult(empty, false, error, Array.Empty<string>());
    }

    var messages = new List<ChatMessage>
    {
      new(ChatRole.System, PlanSystemPrompt),
      new(ChatRole.User, BuildUserPrompt(utterance, context)),
    };

    ScenarioPlanIntentDto? dto;
    try
    {
      dto = await GenerateAsync<ScenarioPlanIntentDto>(chatClient, messages, cancellationToken);
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "ScenarioIntentCompiler: срыв LLM (план) для «{Utterance}»", utterance);
      return new ScenarioPlanIntentResult(empty, false, "Не удалось обработать запрос — попробуйте переформулировать.", Array.Empty<string>());
    }

    if (dto?.Operations is null || dto.Operations.Count == 0)
    {
      return new ScenarioPlanIntentResult(empty, false, "Модель не вернула операции — переформулируйте запрос.", Array.Empty<string>());
    }

    // Labels are not grounded in MapToPlan; the validator does that and returns the canonical
    // plan. If Ok is true but Canonical is null, the result is an empty plan that still counts as
    // understood.
    var validation = ScenarioPlanValidator.Validate(MapToPlan(dto), context.AvailableActivities);
    return validation.Ok
      ? new ScenarioPlanIntentResult(validation.Canonical ?? empty, true, null, validation.Warnings)
      : new ScenarioPlanIntentResult(empty, false, validation.Error, Array.Empty<string>());
  }

  private static ScenarioPlan MapToPlan(ScenarioPlanIntentDto dto)
  {
    var steps = new List<ScenarioStep>();
    foreach (var op in dto.Operations ?? [])
    {
      switch ((op.Kind ?? string.Empty).Trim().ToLowerInvariant())
      {
        case "insert":
          var newSteps = (op.NewSteps ?? []).Select(step =>
          {
            // Missing bounds fall back to the stated duration.
            var mode = step.DurationModeHours ?? step.DurationMinHours ?? step.DurationMaxHours ?? 0.0;
            // The mode is taken from the mode, then the min, then the max, then 0. Missing bounds
            // copy it. For example, min 24 and max 72 with no mode give 24/24/72.
            return new NewStep(
              (step.Name ?? "").Trim(),
              step.DurationMinHours ?? mode,
              mode,
              step.DurationMaxHours ?? mode,
              step.CatchRate is { } catchRate && double.IsFinite(catchRate) ? Math.Clamp(catchRate, 0, 1) : null,
              string.IsNullOrWhiteSpace(step.ReworkLoopActivity) ? null : step.ReworkLoopActivity!.Trim());
          }).ToList();
          // Missing endpoints become empty strings, not null, and are left for
          // ScenarioPlanValidator to reject or resolve.
          steps.Add(new InsertSequenceStep((op.FromActivity ?? "").Trim(), (op.ToActivity ?? "").Trim(), newSteps, ParseDate(op.FromDateUtc)));
          break;
        case "exclude":
          // An exclude operation without an activity name is skipped.
          if (!string.IsNullOrWhiteSpace(op.Activity))
          {
            steps.Add(new ExcludeActivityStep(op.Activity.Trim()));
          }

          break;
      }
    }

    return new ScenarioPlan(steps);
  }

  /// <summary>
  /// Uses the current culture's formats. With AssumeUniversal, a string without an offset is read
  /// as UTC; with AdjustToUniversal, a string with an offset is converted to UTC.
  /// </summary>
  private static DateTime? ParseDate(string? raw) =>
    DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
      ? d
      : null;

  /// <summary>
  /// Shared by both compile methods. The utterance is quoted and the activities are joined with
  /// commas, with an "empty list" marker when there are none. The data-span line is added only when
  /// both its start and its end are set.
  /// </summary>
  private static string BuildUserPrompt(string utterance, ScenarioIntentContext context)
  {
    var sb = new StringBuilder();
    sb.AppendLine("Запрос пользователя:");
    sb.AppendLine($"\"{utterance}\"");
    sb.AppendLine();
    sb.AppendLine("Активности процесса (выбирай from/to/петлю ТОЧНО из них):");
    sb.AppendLine(context.AvailableActivities.Count > 0 ? string.Join(", ", context.AvailableActivities) : "(список пуст)");
    if (context.DataSpanStart is not null && context.DataSpanEnd is not null)
    {
      sb.AppendLine();
      sb.AppendLine($"Диапазон данных: {context.DataSpanStart}..{context.DataSpanEnd} (для дат «с …»).");
    }

    return sb.ToString();
  }
}
