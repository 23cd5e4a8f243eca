/*
 * Reads the user's ClientContext row from the database and passes it, or null when the user has
 * none, to the prompt composer. The composer starts from a fixed base prompt and appends sections
 * for industry, role, function, maturity, engagement level, available and missing data, licensed
 * modules and an optional knowledge tier. Each section is added only when its lookup or check
 * succeeds. Each added section is recorded in a layer map keyed by layer name. AdaptAsync passes
 * only the context and no tier, then copies the composed prompt, the suggestion, the layer map and
 * the loaded context into one result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.AdaptiveEngine;
using WelveLia.AI.Models.ModelCalibration;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.ProcessKnowledge;

namespace WelveLia.AI.Services.AdaptiveEngine;

/// <summary>
/// The Adaptive Engine — the integration point of the Innovation Layer.
/// Takes a base system prompt and:
///   1. Loads ClientContext for the current user
///   2. Finds matching DKL layers (industry, role, function, maturity)
///   3. Composes an adapted system prompt with DKL fragments
///   4. Generates a progressive suggestion
///
/// Operates in the Runtime Tier — no external AI calls.
/// </summary>
public sealed class AdaptiveEngine : IAdaptiveEngine
{
    /// <summary>
    /// Used only to read the ClientContext row for the requested user; nothing is written.
    /// </summary>
    private readonly AiDbContext dbContext;
    private readonly IAdaptivePromptComposer promptComposer;
    private readonly ILogger<AdaptiveEngine> logger;

    public AdaptiveEngine(
        AiDbContext dbContext,
        IAdaptivePromptComposer promptComposer,
        ILogger<AdaptiveEngine> logger)
    {
        this.dbContext = dbContext;
        this.promptComposer = promptComposer;
        this.logger = logger;
    }

    /// <summary>
    /// If several rows share a UserId, FirstOrDefaultAsync takes whichever the query returns first,
    /// since no ordering is applied; with no row the composer receives null.
    /// </summary>
    public async Task<AdaptiveEngineResult> AdaptAsync(string userId, CancellationToken cancellationToken = default)
    {
        // 1. Load ClientContext
        WelveLia.AI.Models.Memory.ClientContext? ccg =
            await dbContext.ClientContexts.FirstOrDefaultAsync(c => c.UserId == userId, cancellationToken);

        // The "unknown" and 0 fallbacks exist only in the log line; the result still carries a
        // null ClientContext.
        this.logger.LogDebug(
            "Adaptive Engine: CCG для '{UserId}' — industry={Industry}, role={Role}, maturity={Maturity}",
            userId, ccg?.Industry ?? "unknown", ccg?.Role ?? "unknown", ccg?.ProcessMaturity ?? 0);

        // 2+3. Compose adapted system prompt (DKL fragments)
        AdaptivePromptResult promptResult = this.promptComposer.Compose(ccg);

        // Only the layer names are logged (for example "base, industry, engagement"), not the ids
        // stored as their values.
        this.logger.LogDebug(
            "Adaptive Engine: применены DKL-слои [{Layers}]",
            string.Join(", ", promptResult.AppliedLayers.Keys));

        // 4. Assemble result
        return new AdaptiveEngineResult
        {
            AdaptedSystemPrompt = promptResult.SystemPrompt,
            ClientContext = ccg,
            ProgressiveSuggestion = promptResult.ProgressiveSuggestion,
            AppliedLayers = promptResult.AppliedLayers,
        };
    }
}

/// <summary>
/// Composes an adapted system prompt from a base prompt + matching DKL/PKL layers.
/// Pure computation — no LLM calls, no DB. The caller owns CCG loading.
/// </summary>
public sealed class AdaptivePromptComposer : IAdaptivePromptComposer
{
    private readonly IDomainKnowledgeLayerService dklService;
    private readonly IProcessKnowledgeLayerService pklService;

    /// <summary>
    /// The lines are joined with CRLF and the text has no trailing newline, so later fragments
    /// begin by ending this last line.
    /// </summary>
    internal const string BasePrompt =
        "Ты — AI-ассистент EVVIVIO WelveLia, платформы для process mining и оптимизации бизнес-процессов.\r\n" +
        "Выполняй запрос пользователя; анализируй процессы и предлагай улучшения, когда этого требует задача.\r\n" +
        "Отвечай на русском языке, кратко и конкретно, без непрошеных советов и обзоров проекта.";

    public AdaptivePromptComposer(IDomainKnowledgeLayerService dklService, IProcessKnowledgeLayerService pklService)
    {
        this.dklService = dklService;
        this.pklService = pklService;
    }

    public AdaptivePromptResult Compose(WelveLia.AI.Models.Memory.ClientContext? clientContext)
    {
        return this.Compose(clientContext, knowledgeTier: null);
    }

    /// <summary>
    /// Вариант с уровнем знания модели: при заданном уровне в промпт добавляется
    /// фрагмент PKL для этого уровня.
    /// </summary>
    public AdaptivePromptResult Compose(
        WelveLia.AI.Models.Memory.ClientContext? clientContext,
        PmKnowledgeTier? knowledgeTier)
    {
        // With neither a context nor a tier there is nothing to add, so the trimmed base prompt
        // comes back with the single "base" layer and the suggestion is not set.
        if (clientContext == null && !knowledgeTier.HasValue)
        {
            return new AdaptivePromptResult
            {
                SystemPrompt = AdaptivePromptComposer.BasePrompt.Trim(),
                AppliedLayers = new Dictionary<string, string> { ["base"] = "default" },
            };
        }

        // From here every fragment is added with AppendLine, so a prompt with any fragment ends in
        // a newline, unlike the early-return prompt.
        System.Text.StringBuilder sb = new(AdaptivePromptComposer.BasePrompt.Trim());
        Dictionary<string, string> layers = new() { ["base"] = "default" };

        if (clientContext != null)
        {
            // Industry-specific DKL fragment
            if (clientContext.Industry != null)
            {
                WelveLia.AI.Models.AdaptiveEngine.IndustryContext? industry = this.dklService.GetIndustryContext(clientContext.Industry);
                if (industry != null)
                {
                    // Two AppendLine calls: the first ends the base line and the second leaves a
                    // blank line. Later fragments need only one, because the previous fragment
                    // already ended its line. If no industry matches, the role fragment follows
                    // the base prompt with no blank line between them.
                    sb.AppendLine();
                    sb.AppendLine();
                    sb.AppendLine(industry.PromptFragment);
                    // The layer value is the id from the DKL object, not the raw Industry string
                    // from the client context.
                    layers["industry"] = industry.IndustryId;
                }
            }

            // Role-specific DKL fragment
            if (clientContext.Role != null)
            {
                WelveLia.AI.Models.AdaptiveEngine.RolePlaybook? role = this.dklService.GetRolePlaybook(clientContext.Role);
                if (role != null)
                {
                    sb.AppendLine();
                    sb.AppendLine(role.PromptFragment);
                    layers["role"] = role.RoleId;
                }
            }

            // Functional DKL fragment
            if (clientContext.Function != null)
            {
                WelveLia.AI.Models.AdaptiveEngine.FunctionContext? func = this.dklService.GetFunctionContext(clientContext.Function);
                if (func != null)
                {
                    sb.AppendLine();
                    sb.AppendLine(func.PromptFragment);
                    layers["function"] = func.FunctionId;
                }
            }

            // Maturity-specific DKL fragment
            if (clientContext.ProcessMaturity > 0)
            {
                WelveLia.AI.Models.AdaptiveEngine.MaturityGuidance? maturity = this.dklService.GetMaturityGuidance(clientContext.ProcessMaturity);
                if (maturity != null)
                {
                    sb.AppendLine();
                    sb.AppendLine(maturity.PromptFragment);
                    // The value is the level number with an "L" prefix, for example "L3".
                    layers["maturity"] = $"L{maturity.Level}";
                }
            }

            // Engagement level + data availability — tell AI what data it really has
            AppendEngagementContext(sb, clientContext, layers);

            // Licensed modules
            if (clientContext.LicensedModules.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"Доступные модули: {string.Join(", ", clientContext.LicensedModules)}. Предлагай решения только из доступных модулей.");
                layers["modules"] = string.Join(",", clientContext.LicensedModules);
            }
        }

        // Уровень знания модели предприятия — форма общая для всех потоков.
        if (knowledgeTier.HasValue)
        {
            string fragment = this.pklService.GetPromptFragment(knowledgeTier.Value);
            if (!string.IsNullOrEmpty(fragment))
            {
                sb.AppendLine();
                sb.AppendLine(fragment);
                // The fragment and the version come from two separate service calls; the value has
                // the form "<tier>:v<version>".
                layers["pkl"] = $"{knowledgeTier.Value}:v{this.pklService.GetVersion()}";
            }
        }

        // Progressive suggestion block
        string? suggestion = clientContext != null ? BuildProgressiveSuggestion(clientContext) : null;

        return new AdaptivePromptResult
        {
            SystemPrompt = sb.ToString(),
            AppliedLayers = layers,
            ProgressiveSuggestion = suggestion,
        };
    }

    private static void AppendEngagementContext(
        System.Text.StringBuilder builder, WelveLia.AI.Models.Memory.ClientContext context, Dictionary<string, string> layers)
    {
        // Only levels 0 to 3 get a text. Any other value, for example 5, adds no text but is still
        // recorded as "L5".
        int level = context.EngagementLevel;
        layers["engagement"] = $"L{level}";
        string? levelFragment = level switch
        {
            0 => "Пользователь на начальном уровне взаимодействия. Данных нет — веди диалог, задавай вопросы, собирай контекст.",
            1 => "Есть базовые описания процессов. Можно давать общие рекомендации на основе описаний.",
            2 => "Есть журналы событий. Можно показывать результаты process mining: карты, метрики, аномалии.",
            3 => "Полный доступ к данным. Используй all-in: предиктивная аналитика, simulation, бенчмарки.",
            _ => null,
        };
        if (levelFragment != null)
        {
            builder.AppendLine();
            builder.AppendLine(levelFragment);
        }

        // The data lines come right after the level text with no blank line between them; if there
        // is no level text, they follow the previous fragment directly.
        if (context.DataAvailable.Count > 0)
        {
            builder.AppendLine($"Доступные данные: {string.Join(", ", context.DataAvailable)}.");
        }

        if (context.DataMissing.Count > 0)
        {
            builder.AppendLine($"Недостающие данные: {string.Join(", ", context.DataMissing)}. Предложи пользователю загрузить их для более глубокого анализа.");
        }
    }

    private static string? BuildProgressiveSuggestion(WelveLia.AI.Models.Memory.ClientContext context)
    {
        // Each level from 0 to 2 points the user to the next level; level 3 and any other value
        // get no suggestion.
        return context.EngagementLevel switch
        {
            0 => "Расскажите о ваших процессах — и я смогу дать первые рекомендации на основе отраслевых бенчмарков.",
            1 => "Загрузите журналы событий из вашей ERP-системы — и я покажу реальную карту процессов с метриками.",
            2 => "Предоставьте доступ к полным данным — и я смогу прогнозировать проблемы и моделировать сценарии.",
            _ => null,
        };
    }
}
