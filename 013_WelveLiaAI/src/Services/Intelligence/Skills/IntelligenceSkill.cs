using System.ComponentModel;
using Microsoft.Extensions.AI;
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence.Skills;

/// <summary>
/// Определение навыка для IntelligenceOrchestrator.
/// </summary>
public sealed class IntelligenceSkill
{
    /// <summary>Уникальный идентификатор навыка (например: onboarding, analyze-process)</summary>
    public required string Id { get; init; }

    /// <summary>Название навыка</summary>
    public required string Name { get; init; }

    /// <summary>Иконка для UI (эмодзи)</summary>
    public required string Icon { get; init; }

    /// <summary>Описание для UI и каталога навыков</summary>
    public required string Description { get; init; }

    /// <summary>Регулярные выражения для авто-триггера</summary>
    public required IReadOnlyList<string> Triggers { get; init; }

    /// <summary>
    /// Инструкция — пошаговый план действий для LLM.
    /// </summary>
    public required string Instruction { get; init; }

    /// <summary>Optional context-aware instruction builder. Receives the live OS/expert state.</summary>
    public Func<SkillContext, EntityContext?, string>? InstructionFactory { get; init; }

    /// <summary>Возвращает инструкцию навыка для текущего контекста.</summary>
    public string GetInstruction(SkillContext skillContext, EntityContext? entityContext = null) =>
        InstructionFactory?.Invoke(skillContext, entityContext) ?? Instruction;

    /// <summary>Категория навыка (see <see cref="SkillCategory"/>).</summary>
    public SkillCategory Category { get; init; }

    /// <summary>Tools, needed by this skill. Empty = always available.</summary>
    public IReadOnlyList<string> RequiredTools { get; init; } = [];

    /// <summary>Условие доступности (null = всегда).</summary>
    public Func<SkillContext, bool>? IsAvailableFunc { get; init; }

    /// <summary>Auto-invoke this tool after routing (e.g. "list_skills"). Injected as system message.</summary>
    public string? AutoInvokeAfterRouting { get; init; }

    /// <summary>
    /// Системный навык (без UI-иконки и описания, но с инструкцией).
    /// Системные навыки не отображаются в QuickChips и каталоге навыков.
    /// </summary>
    public bool IsSystem { get; init; } = true;

    /// <summary>Проверяет доступность навыка в данном контексте.</summary>
    public bool IsAvailable(SkillContext context) =>
        IsAvailableFunc?.Invoke(context) ?? true;
}
