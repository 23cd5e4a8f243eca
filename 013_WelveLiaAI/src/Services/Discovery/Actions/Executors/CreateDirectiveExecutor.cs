/*
 * Action executor that turns a natural-language description into a stored PigDirective. It reads
 * string parameters from ParametersJson, passes the description and the process id to the
 * directive compiler, and saves a directive built from the compiler's output, with fallbacks taken
 * from the description. Bad parameters and a failed compile both return a failed ActionResult and
 * save nothing, while errors during saving are not caught. Every directive it creates is
 * Tier1_Structured, Active and AI-generated, and has ActionType "Log".
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Discovery.Directives;
using WelveLia.AI.Services.Intelligence;
using System.Text.Json;

namespace WelveLia.AI.Services.Discovery.Actions.Executors;

/// <summary>
/// Создаёт новую императивную директиву на основе описания пользователя.
/// Параметры: description (string) — описание на естественном языке,
///            businessProcessId (Guid) — ID бизнес-процесса.
/// 
/// Использует IDirectiveCompiler для компиляции начального черновика,
/// затем сохраняет PigDirective.
/// </summary>
public sealed class CreateDirectiveExecutor : IActionExecutor
{
    private readonly IDirectiveCompiler _compiler;
    private readonly AiDbContext _dbContext;
    private readonly ILogger<CreateDirectiveExecutor> _logger;

    public CreateDirectiveExecutor(
        IDirectiveCompiler compiler,
        AiDbContext dbContext,
        ILogger<CreateDirectiveExecutor> logger)
    {
        _compiler = compiler;
        _dbContext = dbContext;
        _logger = logger;
    }

    public string ActionType => "CreateDirective";
    public string DefaultTier => "Auto";
    public string Description => "Создать новое правило мониторинга (standing directive) на основе обнаруженной аномалии или паттерна";
    public string ParametersDescription =>
        "description (string, обязательный) — описание правила на естественном языке; " +
        "businessProcessId (Guid, обязательный) — ID бизнес-процесса";

    public async Task<ActionResult> ExecuteAsync(PigActionRequest request, CancellationToken cancellationToken)
    {
        // 1. Парсинг параметров
        Dictionary<string, string> parameters;
        try
        {
            // The target type is string-to-string, so every parameter value must be a JSON string:
            // a number or object value throws JsonException and returns the invalid-JSON result. A
            // literal null becomes an empty dictionary, and key lookups are case-sensitive.
            parameters = JsonSerializer.Deserialize<Dictionary<string, string>>(request.ParametersJson) ?? [];
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Невалидный JSON параметров для CreateDirective");
            return new ActionResult(false, "Невалидный JSON параметров");
        }

        // A description made only of whitespace counts as missing.
        if (!parameters.TryGetValue("description", out var description) || string.IsNullOrWhiteSpace(description))
            return new ActionResult(false, "Отсутствует обязательный параметр: description");

        if (!parameters.TryGetValue("businessProcessId", out var bpIdStr) ||
            !Guid.TryParse(bpIdStr, out var businessProcessId))
            return new ActionResult(false, "Отсутствует или невалидный параметр: businessProcessId");

        // 2. Компилируем directive
        var compilationResult = await _compiler.CompileAsync(description, businessProcessId, cancellationToken);

        // When compilation fails, the compiler's error message is returned and no directive row is
        // added.
        if (!compilationResult.Success)
        {
            _logger.LogWarning(
                "Компиляция directive не удалась: {Error}",
                compilationResult.ErrorMessage);
            return new ActionResult(false, $"Компиляция не удалась: {compilationResult.ErrorMessage}");
        }

        // 3. Создаём PigDirective
        var ownerUserId = Guid.TryParse(IntelligenceCallContext.Current?.UserId, out var uid) ? uid : SystemActorIds.AiSystem;
        // When the compiler gives no name, the description is cut to 128 characters: a
        // 300-character description keeps its first 128, and a 50-character one is used whole.
        var directive = new PigDirective
        {
            Name = compilationResult.Name ?? description[..Math.Min(description.Length, 128)],
            Description = compilationResult.Description ?? description,
            BusinessProcessId = businessProcessId,
            OwnerUserId = ownerUserId,
            Tier = DirectiveTier.Tier1_Structured,
            ConditionsJson = compilationResult.Conditions?.Length > 0
                ? DirectiveConditionSerializer.Serialize(compilationResult.Conditions)
                : null,
            ReactsToSignal = compilationResult.ReactsToSignal ?? "AnomaliesFound",
            ActionType = "Log",
            Status = DirectiveStatus.Active,
            Source = DirectiveSource.AiGenerated
        };

        _dbContext.PigDirectives.Add(directive);
        // The directive's Id is read only after saving, so that the log entry and the returned
        // message can include it.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Создана directive {Name} (Id: {Id})",
            directive.Name, directive.Id);

        return new ActionResult(true,
            $"Создана directive: {directive.Name} (Id: {directive.Id})");
    }
}
