using System.ComponentModel;
using Microsoft.Extensions.AI;

namespace WelveLia.AI.Services.Intelligence.Skills;

/// <summary>
/// AI tool bridge to the skill registry. Chat turns expose this tool instead of
/// every skill schema; the model asks the registry for the skill body and then drives
/// the returned steps through the other tools.
/// </summary>
public sealed class IntelligenceSkillTool(ISkillRegistry skillRegistry)
{
    /// <summary>
    /// The lookup at 466 throws when a key is missing from this resource set.
    /// </summary>
    private static readonly System.Resources.ResourceManager Messages = new(
        "WelveLia.AI.Resources.SkillToolMessages",
        typeof(IntelligenceSkillTool).Assembly);

    /// <summary>Skill availability context for the current CRM chat invocation.</summary>
    internal SkillContext? CurrentSkillContext { get; set; }

    /// <summary>Process context supplied to context-sensitive skill instructions.</summary>
    internal WelveLia.AI.Models.Intelligence.EntityContext? CurrentEntityContext { get; set; }

    /// <summary>BCP-47 UI culture for instructions; null uses the host thread culture.</summary>
    internal string? CurrentUiCulture { get; set; }

    public IEnumerable<AITool> AsAITools()
    {
        // Only this one function is exposed to the model, not each skill's schema.
        yield return AIFunctionFactory.Create(RunSkillAsync);
    }

    [Description("Запуск навыка по ID. Возвращает инструкцию — выполняй её шаги через другие tools.")]
    public async Task<string> RunSkillAsync(
        [Description("ID навыка (например: configure-project, connect-data, analyze-process)")] string skillId,
        CancellationToken cancellationToken = default)
    {
        // Unknown IDs and unavailable skills return text rather than throwing, so the model
        // receives an answer it can relay.
        var skill = await skillRegistry.GetByIdAsync(skillId, cancellationToken);
        if (skill is null)
            return Localize("SkillNotFound", skillId);

        // While no context is set, every skill is reported as unavailable.
        if (CurrentSkillContext is null || !skill.IsAvailable(CurrentSkillContext))
            return Localize("SkillUnavailable", skillId);

        var instruction = skill.GetInstruction(CurrentSkillContext, CurrentEntityContext);

        var result = $"""
            SKILL INSTRUCTION — "{skill.Name}"
            Выполни следующие шаги последовательно:

            {instruction}

            ВАЖНО: Данные из запроса пользователя подставляй сразу — не переспрашивай то, что уже известно.
            """;

        // Per-skill auto-invoke: the skill may name a tool that must be called
        // right after routing, so the model is told to answer with that tool call.
        if (!string.IsNullOrWhiteSpace(skill.AutoInvokeAfterRouting))
        {
            // The directive is appended with CRLF breaks, and only when the skill names a tool.
            result += $"\r\n\r\nСЛЕДУЮЩИЙ ШАГ (обязательно): сразу вызови tool **{skill.AutoInvokeAfterRouting}**\r\n" +
                "с дефолтными параметрами (для diagnostics-tools используй when=\"last-7-days\").\r\n" +
                "Не пиши «выполняю...» или «сейчас сделаю...» — следующий твой message ДОЛЖЕН\r\n" +
                "быть tool call, а не текст.";
        }

        return result;
    }

    private string Localize(string key, string skillId)
    {
        System.Globalization.CultureInfo culture;
        try
        {
            // Underscore forms are normalised, so "ru_RU" becomes "ru-RU". An unknown name falls
            // back to the thread's UI culture.
            culture = string.IsNullOrWhiteSpace(CurrentUiCulture)
                ? System.Globalization.CultureInfo.CurrentUICulture
                : System.Globalization.CultureInfo.GetCultureInfo(CurrentUiCulture.Replace('_', '-'));
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            culture = System.Globalization.CultureInfo.CurrentUICulture;
        }

        var template = Messages.GetString(key, culture)
            ?? throw new System.Resources.MissingManifestResourceException(
                $"Missing skill tool message: {key}");
        // The template's {0} receives the skill ID, formatted with the resolved culture.
        return string.Format(culture, template, skillId);
    }
}
