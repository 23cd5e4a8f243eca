/*
 * Maps a user message to an intent and a recommended processing layer, using two regexes and
 * keyword substring checks on the lowercased, trimmed text. Checks run in a fixed order, and the
 * first match wins: navigation, top-N, greeting, complex analysis, metric, report. That order
 * settles overlaps: "почему медиан выросла" is complex analysis, not a metric query. When nothing
 * matches, null is returned, which the engine treats as needing the full LLM.
 */
using System.Text.RegularExpressions;
using WelveLia.AI.Models.GuardRail;

namespace WelveLia.AI.Services.GuardRail;

/// <inheritdoc />
public sealed partial class IntentClassifier : IIntentClassifier
{
    /// <inheritdoc />
    public IntentResult? TryClassify(string userMessage)
    {
        // Lowercasing lets every pattern and keyword be written in lowercase. Trimming lets the
        // exact greeting comparisons ignore surrounding whitespace.
        var normalized = userMessage.ToLowerInvariant().Trim();

        // --- Навигация (Layer 1) ---
        var navMatch = NavigationPattern().Match(normalized);
        // Checked first, so "покажи отчёт продаж" counts as navigation rather than a report
        // request. The regex is unanchored, so the phrase may sit mid-sentence. Example: "открой
        // карту закупки" gives target "закупки"; any trailing punctuation stays in the target.
        if (navMatch.Success)
        {
            return new IntentResult
            {
                IntentName = "navigation",
                RecommendedLayer = ProcessingLayer.Deterministic,
                Confidence = 0.95,
                ExtractedParameters = new()
                {
                    ["target"] = navMatch.Groups["target"].Value.Trim()
                }
            };
        }

        // --- Запросы по Top-N (Layer 2) ---
        var topNMatch = TopNPattern().Match(normalized);
        // Example: "топ-5 поставщиков по сумме" gives count "5" and subject "поставщиков по
        // сумме". The count is kept as a digit string.
        if (topNMatch.Success)
        {
            return new IntentResult
            {
                IntentName = "top_n_query",
                RecommendedLayer = ProcessingLayer.RagLightLlm,
                Confidence = 0.9,
                ExtractedParameters = new()
                {
                    ["count"] = topNMatch.Groups["count"].Value,
                    ["subject"] = topNMatch.Groups["subject"].Value.Trim()
                }
            };
        }

        // --- Приветствие и базовые диалоги (Layer 1 - без LLM) ---
        if (IsGreeting(normalized))
        {
            // Greetings carry no parameters, only a fixed reply that the engine returns directly.
            return new IntentResult
            {
                IntentName = "greeting",
                RecommendedLayer = ProcessingLayer.Deterministic,
                Confidence = 1.0,
                DirectResponse = "Здравствуйте! Я AI-ассистент EVVIVIO WelveLia. Чем могу помочь?"
            };
        }

        // --- Проверка сложного анализа (Layer 3) ---
        if (IsComplexAnalysis(normalized))
        {
            // Recommending FullLlm makes the engine skip the context lookup.
            return new IntentResult
            {
                IntentName = "complex_analysis",
                RecommendedLayer = ProcessingLayer.FullLlm,
                Confidence = 0.8
            };
        }

        // --- Запрос метрики (Layer 2) ---
        if (IsMetricQuery(normalized))
        {
            return new IntentResult
            {
                IntentName = "metric_query",
                RecommendedLayer = ProcessingLayer.RagLightLlm,
                Confidence = 0.85
            };
        }

        // --- Дайджест/отчёт (Layer 2) ---
        if (IsReportRequest(normalized))
        {
            return new IntentResult
            {
                IntentName = "report_request",
                RecommendedLayer = ProcessingLayer.RagLightLlm,
                Confidence = 0.85
            };
        }

        return null; // Не удалось классифицировать — нужен полный LLM
    }

    /// <summary>
    /// Because this check runs before the analysis, metric and report checks, the exclusions
    /// matter. "добрый день, почему вырос cycle time" therefore falls through to complex analysis.
    /// The listed phrases match only exactly, so "привет!" is not a greeting.
    /// </summary>
    private static bool IsGreeting(string text)
    {
        // A message starting with "добр" counts as a greeting unless it also carries an analysis,
        // metric or report question.
        return text is "привет" or "здравствуйте" or "добрый день"
            or "hi" or "hello" || (text.StartsWith("добр")
                && !IsComplexAnalysis(text) && !IsMetricQuery(text) && !IsReportRequest(text));
    }

    private static bool IsMetricQuery(string text)
    {
        // Plain substring tests. Stems such as "медиан" also cover inflected forms.
        return text.Contains("roi") ||
               text.Contains("сколько кейсов") ||
               text.Contains("время цикла") ||
               text.Contains("cycle time") ||
               text.Contains("среднее время") ||
               text.Contains("медиан") ||
               text.Contains("количество аномалий") ||
               text.Contains("процент соответствия");
    }

    private static bool IsReportRequest(string text)
    {
        return text.Contains("дайджест") ||
               text.Contains("отчёт") ||
               text.Contains("сводка") ||
               text.Contains("summary") ||
               text.Contains("статистика за");
    }

    private static bool IsComplexAnalysis(string text)
    {
        // Stems such as "гипотез", "рекомендац" and "симуляц" match any ending of those words.
        return text.Contains("почему") ||
               text.Contains("root cause") ||
               text.Contains("гипотез") ||
               text.Contains("рекомендац") ||
               text.Contains("что если") ||
               text.Contains("what if") ||
               text.Contains("симуляц") ||
               text.Contains("оптимизируй") ||
               text.Contains("как оптимизировать");
    }

    /// <summary>
    /// Requires a verb, whitespace, one of four object nouns, whitespace, and at least one more
    /// character for the target.
    /// </summary>
    [GeneratedRegex(@"(открой|покажи|перейди на|найди)\s+(карту|процесс|дашборд|отчёт)\s+(?<target>.+)")]
    private static partial Regex NavigationPattern();

    [GeneratedRegex(@"топ[- ]?(?<count>\d+)\s+(?<subject>.+)")]
    private static partial Regex TopNPattern();
}
