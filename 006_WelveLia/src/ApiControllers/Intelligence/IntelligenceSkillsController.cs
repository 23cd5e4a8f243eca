using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.AI.Services.Intelligence.Skills;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Features;
using WelveLia.UserAuth;

namespace WelveLia.ApiControllers.Intelligence;

/// <summary>
/// Skills API для интеллектуального слоя — список доступных действий (skills),
/// которые пользователь может выбрать в <c>&lt;spai-chips&gt;</c>.
/// <para>
/// Бэкенд фильтрует список под контекст сессии: например, "Сгенерировать сводку
/// после запуска обнаружения" не возвращается, пока нет актуальных результатов.
/// </para>
/// </summary>
[ApiController]
[Authorize]
[Tags("Process Intelligence Skills")]
[RequireFeature("process_mining_module")]
[BaseLicensedResource]
[Route("api/v0/intelligence/skills")]
[CheckBlockedTokensAttribute]
public sealed class IntelligenceSkillsController(ISkillRegistry skillRegistry) : ControllerBase
{
    private readonly ISkillRegistry _skillRegistry = skillRegistry;

    /// <summary>
    /// Возвращает список skills, которые валидны для текущего контекста сессии.
    /// <para>
    /// Передавать контекст — в query-параметрах <c>hasConfiguredLevels</c>,
    /// <c>hasEventLog</c>, <c>hasActiveDiscovery</c>, <c>hasAnalysisResults</c>,
    /// <c>hasMultipleRuns</c>. По умолчанию все false.
    /// </para>
    /// </summary>
    [HttpGet]
    [ResponseCache(NoStore = true)]
    public async Task<IActionResult> GetAvailableSkills(
        [FromQuery] bool hasConfiguredLevels = false,
        [FromQuery] bool hasEventLog = false,
        [FromQuery] bool hasActiveDiscovery = false,
        [FromQuery] bool hasAnalysisResults = false,
        [FromQuery] bool hasMultipleRuns = false,
        CancellationToken cancellationToken = default)
    {
        // Any flag left out of the query is false here.
        var context = new SkillContext
        {
            HasConfiguredLevels = hasConfiguredLevels,
            HasEventLog = hasEventLog,
            HasActiveDiscovery = hasActiveDiscovery,
            HasAnalysisResults = hasAnalysisResults,
            HasMultipleRuns = hasMultipleRuns
        };

        var skills = await _skillRegistry.GetAvailableSkillsAsync(context, cancellationToken);
        var presentCategories = skills.Select(s => s.Category).Distinct().ToList();

        // Categories come in enum value order, and only those with at least one available skill
        // are kept. order is the index after filtering, so it always runs from 0 without gaps: if
        // only two of three categories have skills, they get 0 and 1.
        var categories = Enum.GetValues<SkillCategory>()
            .Where(category => presentCategories.Contains(category))
            .Select((category, index) => new
            {
                id = category.ToString().ToLowerInvariant(),
                label = GetCategoryLabel(category),
                order = index
            })
            .ToList();

        // categoryId is built exactly like a category id (ActMonitor becomes "actmonitor"). The
        // two must stay in step, or the client cannot match skills to categories.
        var dtos = skills.Select(skill => new
            {
                skill.Id,
                skill.Name,
                skill.Icon,
                skill.Description,
                categoryId = skill.Category.ToString().ToLowerInvariant()
            })
            .ToList();

        return Ok(new { categories, skills = dtos });
    }

    /// <summary>
    /// A category with no label here falls back to its enum name.
    /// </summary>
    private static string GetCategoryLabel(SkillCategory category) => category switch
    {
        SkillCategory.Setup => "Настройка",
        SkillCategory.Analysis => "Анализ",
        SkillCategory.Monitoring => "Мониторинг и действия",
        _ => category.ToString()
    };
}
