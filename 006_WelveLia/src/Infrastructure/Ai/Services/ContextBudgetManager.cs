/*
 * Turns a model's token window into a content budget and splits document fragments to fit it.
 * CalculateBudget subtracts the prompt, schema and reserve tokens from the window, then picks
 * Full, Progressive or Chunked with an estimated chunk count. BuildContentChunks reads that
 * budget's Strategy and AvailableForContent to group the fragments. Both count tokens through the
 * injected LLM service, so the budget and the grouping agree. Call CalculateBudget first and pass
 * its result on.
 */
using WelveLia.AI.Models;
using WelveLia.AI.Services;
using Microsoft.Extensions.Logging;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>Определяет стратегию работы с контекстом на основе модели и объёма контента.</summary>
public class ContextBudgetManager
{
    private readonly ILLMService _llmService;
    private readonly ILogger<ContextBudgetManager> _logger;

    public ContextBudgetManager(ILLMService llmService, ILogger<ContextBudgetManager> logger)
    {
        _llmService = llmService;
        _logger = logger;
    }

    /// <summary>Вычисляет доступный бюджет и выбирает стратегию.</summary>
    public ContextBudget CalculateBudget(
        string promptTemplate,
        int schemaTokens,
        int responseReserveTokens,
        int contentTokens)
    {
        int modelWindow = _llmService.MaxTokens;
        int promptTokens = _llmService.GetTokenCount(promptTemplate);
        // Example: window 8000, prompt 1200, schema 800 and reserve 2000 leave 4000 for content; a
        // negative result is clamped to 0.
        int available = modelWindow - promptTokens - schemaTokens - responseReserveTokens;
        if (available < 0)
        {
            available = 0;
        }

        ContextStrategy strategy;
        int chunkCount;

        if (contentTokens <= available)
        {
            strategy = ContextStrategy.Full;
            chunkCount = 1;
        }
        else if (available >= 500)
        {
            // Если контент в пределах 2x бюджета — Progressive
            strategy = contentTokens <= available * 2
                ? ContextStrategy.Progressive
                : ContextStrategy.Chunked;
            // Example with 4000 available: content 7000 is Progressive with ceil(1.75) = 2 chunks,
            // and content 9000 is Chunked with ceil(2.25) = 3.
            chunkCount = (int)Math.Ceiling((double)contentTokens / available);
        }
        else
        {
            strategy = ContextStrategy.Chunked;
            // Below 500 tokens the divisor is at least 200, so a zero budget never divides by
            // zero: available 0 and content 1000 give 5. The count is only an estimate, because
            // BuildContentChunks splits by AvailableForContent.
            chunkCount = (int)Math.Ceiling((double)contentTokens / Math.Max(available, 200));
        }

        _logger.LogInformation(
            "Context budget: window={Window}, prompt={Prompt}, schema={Schema}, reserve={Reserve}, " +
            "available={Available}, content={Content}, strategy={Strategy}, chunks={Chunks}",
            modelWindow, promptTokens, schemaTokens, responseReserveTokens,
            available, contentTokens, strategy, chunkCount);

        return new ContextBudget
        {
            ModelContextWindow = modelWindow,
            AvailableForContent = available,
            Strategy = strategy,
            ChunkCount = chunkCount,
        };
    }

    /// <summary>Разбивает фрагменты на группы в соответствии с бюджетом.</summary>
    public List<List<DocFragment>> BuildContentChunks(
        List<DocFragment> fragments,
        ContextBudget budget)
    {
        if (budget.Strategy == ContextStrategy.Full)
        {
            return [fragments];
        }

        var chunks = new List<List<DocFragment>>();
        var currentChunk = new List<DocFragment>();
        int currentTokens = 0;

        foreach (var fragment in fragments)
        {
            int fragTokens = _llmService.GetTokenCount(fragment.ContentPlain);
            // The non-empty check lets an oversized fragment open a chunk of its own, so a chunk
            // can exceed the budget: budget 1000 and fragments of 600, 500 and 1500 tokens give
            // [600], [500], [1500].
            if (currentTokens + fragTokens > budget.AvailableForContent && currentChunk.Count > 0)
            {
                chunks.Add(currentChunk);
                currentChunk = [];
                currentTokens = 0;
            }

            currentChunk.Add(fragment);
            currentTokens += fragTokens;
        }

        if (currentChunk.Count > 0)
        {
            chunks.Add(currentChunk);
        }

        return chunks;
    }
}
