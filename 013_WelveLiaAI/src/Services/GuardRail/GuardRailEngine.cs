/*
 * Routes a user message through three processing layers according to the intent classifier's
 * verdict. A Deterministic intent is answered at once with a handled result, either from the
 * intent's ready-made reply or from a navigation phrase. Unclassified messages and RagLightLlm
 * intents try to gather corporate-memory context, returning an unhandled result that carries it.
 * Everything else falls through to a pass-through result for the full LLM. The class holds no
 * per-call state beyond its injected classifier and logger.
 */
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.GuardRail;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.GuardRail;

/// <inheritdoc />
public sealed class GuardRailEngine : IGuardRailEngine
{
    /// <summary>
    /// Matched against already-lowercased words, so entries are lowercase. Words of two letters or
    /// fewer are dropped by the length filter anyway, so only three-letter-and-longer filler words
    /// need listing here.
    /// </summary>
    private static readonly HashSet<string> StopWords = new()
    {
        "какой", "какая", "какое", "какие", "сколько", "покажи",
        "дай", "расскажи", "что", "как", "где", "когда", "нам",
        "наш", "про", "для", "это", "его", "или", "при", "без",
        "все", "нет", "так"
    };

    private readonly IIntentClassifier _intentClassifier;
    private readonly ILogger<GuardRailEngine> _logger;

    public GuardRailEngine(
        IIntentClassifier intentClassifier,
        AiDbContext dbContext,
        ILogger<GuardRailEngine> logger)
    {
        _intentClassifier = intentClassifier;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<GuardRailResult> ProcessAsync(
        string userId, string userMessage, CancellationToken cancellationToken = default)
    {
        // Layer 1: Детерминистический классификатор
        var intent = _intentClassifier.TryClassify(userMessage);

        // Only a classified intent recommending the Deterministic layer is answered here. Of the
        // classifier's intents, that is navigation and greeting.
        if (intent is not null && intent.RecommendedLayer == ProcessingLayer.Deterministic)
        {
            _logger.LogDebug(
                "Guard-Rail Layer 1: интент '{Intent}' обработан детерминистически для '{UserId}'",
                intent.IntentName, userId);

            // Для навигации — вернуть deep-link без LLM
            if (intent.DirectResponse is not null)
            {
                // A greeting carries its ready reply in DirectResponse, so the text is returned
                // unchanged.
                return GuardRailResult.Handled(
                    intent.DirectResponse,
                    ProcessingLayer.Deterministic,
                    intent);
            }

            // Intents without a DirectResponse, such as navigation, get a reply built from their
            // extracted "target" parameter.
            return GuardRailResult.Handled(
                FormatNavigationResponse(intent),
                ProcessingLayer.Deterministic,
                intent);
        }

        // Layer 2: RAG-light — обогатить контекст корпоративной памятью
        // Layer 3: Полный LLM — если запрос сложный или ничего не найдено выше
        if (intent is null || intent.RecommendedLayer == ProcessingLayer.RagLightLlm)
        {
            // FullLlm intents skip this lookup entirely and go straight to the pass-through at the
            // end.
            var ragContext = await BuildRagContextAsync(userMessage, cancellationToken);

            if (ragContext is not null)
            {
                _logger.LogDebug(
                    "Guard-Rail Layer 2: найден контекст в корпоративной памяти для '{Intent}', '{UserId}'",
                    intent?.IntentName ?? "unclassified", userId);

                // IsHandled stays false because an LLM still has to answer. The found context
                // travels in EnrichedContext for that call.
                return new GuardRailResult
                {
                    IsHandled = false,
                    HandledBy = ProcessingLayer.RagLightLlm,
                    Intent = intent,
                    EnrichedContext = ragContext
                };
            }
        }

        // Переход к полному LLM
        _logger.LogDebug(
            "Guard-Rail Layer 3: запрос '{Intent}' требует полного LLM для '{UserId}'",
            intent?.IntentName ?? "unclassified", userId);

        // Reached for FullLlm intents, unclassified messages, and RagLightLlm intents for which no
        // context was found.
        return GuardRailResult.PassThrough(ProcessingLayer.FullLlm, intent);
    }

    /// <summary>
    /// Layer 2: RAG-light — контекст корпоративной памяти.
    /// </summary>
    private Task<string?> BuildRagContextAsync(string userMessage, CancellationToken cancellationToken)
    {
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Splits only on spaces and trims only trailing punctuation. Example: "Сколько кейсов про
    /// ROI?" becomes "сколько", "кейсов", "про", "roi". The stop words "сколько" and "про" are then
    /// dropped, leaving ["кейсов", "roi"].
    /// </summary>
    internal static List<string> ExtractSearchTerms(string message)
    {
        return message.ToLowerInvariant()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.TrimEnd('?', '!', '.', ',', ':', ';'))
            .Where(w => w.Length > 2 && !StopWords.Contains(w))
            .ToList();
    }

    private static string FormatNavigationResponse(IntentResult intent)
    {
        // A missing "target" falls back to an empty string rather than throwing.
        var target = intent.ExtractedParameters.GetValueOrDefault("target", "");
        return $"Открываю {target}...";
    }
}
