/*
 * Turns a user's free-text monitoring rule into a structured rule by sending the LLM service a
 * prompt that holds the text and the field registry's description, and asking for a typed DTO
 * back. The result then passes four checks in order: the call must not throw, the DTO must not be
 * null, it must yield at least one condition, and the conditions must pass the registry's
 * validation. The first failed check returns an unsuccessful result with a user-facing message.
 * Only the last path returns success, with the signal defaulted when missing.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services;

namespace WelveLia.AI.Services.Discovery.Directives;

/// <summary>
/// Компилирует естественный язык в structured rule.
/// </summary>
public sealed class DirectiveCompiler : IDirectiveCompiler
{
    /// <summary>
    /// Sent as the system message on every call; the per-request details, including the allowed
    /// fields, go in the user prompt built by BuildPrompt.
    /// </summary>
    private const string SystemPrompt =
        "Ты компилятор правил мониторинга процессов. Преобразуй описание пользователя в structured rule.";

    private readonly ILLMService _llmService;
    private readonly ILogger<DirectiveCompiler> _logger;

    public DirectiveCompiler(ILLMService llmService, ILogger<DirectiveCompiler> logger)
    {
        _llmService = llmService;
        _logger = logger;
    }

    public async Task<DirectiveCompilationResult> CompileAsync(
        string naturalLanguage,
        Guid businessProcessId,
        CancellationToken cancellationToken)
    {
        var prompt = BuildPrompt(naturalLanguage);

        CompiledDirectiveDto? dto;
        try
        {
            // The LLM service deserializes the reply into CompiledDirectiveDto; any exception,
            // cancellation included, is caught below and turned into a failed result instead of
            // propagating.
            dto = await _llmService.CompleteStructured<CompiledDirectiveDto>(
                prompt,
                SystemPrompt,
                cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            // The raw user input goes to the warning log, and the exception message is copied into
            // the returned error text.
            _logger.LogWarning(ex, "LLM compilation failed for: {Input}", naturalLanguage);
            return new DirectiveCompilationResult(
                Success: false,
                ErrorMessage: $"LLM вызов завершился ошибкой: {ex.Message}");
        }

        if (dto is null)
        {
            return new DirectiveCompilationResult(
                Success: false,
                ErrorMessage: "LLM не вернул результат — попробуйте переформулировать запрос");
        }

        // Field, operator and value are copied as strings without change; checking them is left to
        // the registry below.
        var conditions = dto.Conditions
            .Select(c => new DirectiveCondition(c.Field, c.Operator, c.Value))
            .ToArray();

        // Rejected before validation, so a rule with no conditions can never compile successfully.
        if (conditions.Length == 0)
        {
            return new DirectiveCompilationResult(
                Success: false,
                ErrorMessage: "LLM не смог извлечь условий из описания — попробуйте конкретизировать запрос");
        }

        var validation = DirectiveFieldRegistry.Validate(conditions);
        if (!validation.IsValid)
        {
            // All validation errors become one message; errors "A" and "B" give "A; B".
            var errors = string.Join("; ", validation.Errors);
            return new DirectiveCompilationResult(
                Success: false,
                ErrorMessage: errors);
        }

        // A null or empty signal falls back to "AnomaliesFound", the same value the prompt asks
        // for; any other non-empty value passes through unchanged.
        var reactsToSignal = string.IsNullOrEmpty(dto.ReactsToSignal)
            ? "AnomaliesFound"
            : dto.ReactsToSignal;

        return new DirectiveCompilationResult(
            Success: true,
            Name: dto.Name,
            Description: dto.Description,
            Conditions: conditions,
            ReactsToSignal: reactsToSignal,
            ErrorMessage: null);
    }

    private static string BuildPrompt(string naturalLanguage)
    {
        var fieldsDesc = DirectiveFieldRegistry.GetFieldsDescription();

        // The $$ raw string keeps single braces literal and interpolates only {{...}}; the user's
        // text is inserted verbatim between quotes.
        return $$"""
            Пользователь хочет создать правило мониторинга процесса:
            "{{naturalLanguage}}"

            {{fieldsDesc}}

            Преобразуй запрос в JSON объект с полями:
            - name: краткое имя правила (до 50 символов)
            - description: описание что правило делает
            - conditions: массив условий, каждое с полями field, operator, value
            - reactsToSignal: всегда "AnomaliesFound"

            Для duration используй ISO 8601: "PT2H" (2 часа), "PT30M" (30 минут), "PT1H30M" (1.5 часа).
            Используй только поля и операторы из списка выше.
            """;
    }
}
