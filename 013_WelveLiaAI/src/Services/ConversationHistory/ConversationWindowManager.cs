/*
 * Builds the history part of a chat prompt for a session so that it fits a token budget.
 * BuildWindowAsync loads the latest stored messages, drops the current one and walks from newest
 * to oldest, keeping what fits. Everything older is condensed by SummarizeAsync through a separate
 * chat client. The summary is cached on the session together with the id of the last summarized
 * message and is reused while that boundary stays unchanged. If summarization fails, the window
 * holds only the recent messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services.TokenTracking;
using WelveLia.Domain.Gpt.Entities;

namespace WelveLia.AI.Services.ConversationHistory;

public sealed class ConversationWindowManager : IConversationWindowManager
{
    private readonly IConversationHistoryStore _historyStore;
    private readonly ITokenEstimator _tokenEstimator;
    private readonly IChatClient _summarizationClient;
    private readonly ILogger<ConversationWindowManager>? _logger;

    // Загружаем в памяти только последние K сообщений сессии: бюджетируем историю
    // «от новых к старым», так что сообщения старше отсечения всё равно не попали бы в окно.
    private const int MaxMessagesToLoad = 200;
    /// <summary>
    /// This reserve is subtracted from the available space up front, so a summary of the older
    /// messages has room next to the budgeted history.
    /// </summary>
    private const int SummaryTokenReserve = 500;

    private const string SummarizationPrompt = """
                                               Сожми историю диалога в компактное резюме (максимум 300 слов).
                                               Сохрани: ключевые факты, принятые решения, результаты вызовов инструментов, имена процессов и сущностей.
                                               Не добавляй ничего от себя. Пиши на русском.
                                               """;

    public ConversationWindowManager(
        IConversationHistoryStore historyStore,
        ITokenEstimator tokenEstimator,
        IChatClient summarizationClient,
        ILogger<ConversationWindowManager>? logger = null)
    {
        _historyStore = historyStore;
        _tokenEstimator = tokenEstimator;
        _summarizationClient = summarizationClient;
        _logger = logger;
    }

    public async Task<ConversationWindow> BuildWindowAsync(
        Guid sessionId, ConversationWindowOptions options, CancellationToken ct = default)
    {
        var entities = await _historyStore.LoadMessagesAsync(sessionId, MaxMessagesToLoad, ct);

        // The message being answered is already accounted for through CurrentMessageTokens, so it
        // is removed here to keep it from being counted twice.
        if (options.CurrentMessageId is { } currentMessageId)
            entities.RemoveAll(message => message.Id == currentMessageId);

        if (entities.Count == 0)
            return new ConversationWindow { Messages = [], EstimatedTokens = 0 };

        var allMessages = entities.Select(ConversationMessageSerializer.ToChatMessage).ToList();

        // Бюджет истории: из контекстного окна вычитаем всё то, что занимает место
        // вне истории — системный промпт, расчётную стоимость JSON-схем инструментов,
        // текущее пользовательское сообщение, резерв под ответ модели и место под саммари.
        var windowSize = _tokenEstimator.GetContextWindowSize(options.ModelId);
        var availableSpace = windowSize
            - options.SystemPromptTokens
            - Math.Max(0, options.ToolSchemaTokens)
            - Math.Max(0, options.CurrentMessageTokens)
            - _tokenEstimator.ReservedForResponse
            - SummaryTokenReserve;
        // A positive MaxHistoryTokens caps the budget; otherwise half the remaining space is used.
        // Example: a 128000 window minus system 2000, tools 3000, current 500, response 4096 and
        // summary 500 leaves 117904, so the default budget is 58952.
        var historyBudget = options.MaxHistoryTokens > 0
            ? Math.Min(options.MaxHistoryTokens, availableSpace)
            : availableSpace / 2;
        historyBudget = Math.Max(historyBudget, 0);

        // Идём от новых к старым, набирая что влезает в бюджет
        var usedTokens = 0;
        var splitIndex = allMessages.Count; // все сообщения «старые», если даже одно не влезает
        // The loop treats the last element as the newest. Example: with a budget of 100 and
        // oldest-to-newest costs 50, 40, 30, the 30 and 40 fit (used 70, split 1) and the 50 does
        // not, so only the first message is summarized. If the newest message alone exceeds the
        // budget, the split stays at Count and the whole history is summarized.
        for (var i = allMessages.Count - 1; i >= 0; i--)
        {
            var tokens = _tokenEstimator.EstimateTokens(allMessages[i]);
            if (usedTokens + tokens > historyBudget)
            {
                // Это сообщение и всё что старше — за бюджетом.
                splitIndex = i + 1;
                break;
            }
            usedTokens += tokens;
            splitIndex = i;
        }

        // A tool result whose call falls before the boundary moves into the summarized part too.
        while (splitIndex > 0 && splitIndex < allMessages.Count
            && allMessages[splitIndex].Contents.OfType<FunctionResultContent>().Any())
        {
            usedTokens -= _tokenEstimator.EstimateTokens(allMessages[splitIndex]);
            splitIndex++;
        }

        // Сообщения до splitIndex нужно суммаризовать.
        var recentMessages = allMessages[splitIndex..];

        if (splitIndex == 0)
        {
            return new ConversationWindow { Messages = recentMessages, EstimatedTokens = usedTokens };
        }

        // Проверяем кеш summary
        var session = await _historyStore.GetSessionAsync(sessionId, ct);
        // The id of the newest message to be summarized keys the cache. Entities and allMessages
        // share indexes because allMessages was built from entities one to one.
        var lastOldEntityId = entities[splitIndex - 1].Id;

        // The cached summary is reused only when it ends at exactly this message. Any shift of the
        // boundary triggers a fresh summarization.
        if (session?.ConversationSummary is not null && session.SummaryUpToMessageId == lastOldEntityId)
        {
            var cachedSummaryTokens = _tokenEstimator.EstimateTokens(session.ConversationSummary);
            return new ConversationWindow
            {
                Summary = session.ConversationSummary,
                Messages = recentMessages,
                EstimatedTokens = usedTokens + cachedSummaryTokens,
                WasSummarized = true,
            };
        }

        string summary;
        try
        {
            // Вспомогательный вызов суммаризации попадает в токен-учёт отдельной операцией,
            // а не записывается в транскрипт как часть диалога.
            var previousScope = TokenOperationScope.Current;
            // The previous scope is restored in finally, so it comes back even when SummarizeAsync
            // throws.
            TokenOperationScope.Current = new TokenOperationScope
            {
                OperationType = "summarization",
                SessionId = sessionId.ToString(),
            };
            try
            {
                summary = await SummarizeAsync(allMessages[..splitIndex], ct);
            }
            finally
            {
                TokenOperationScope.Current = previousScope;
            }

            // Saving the summary sits inside the try, so a storage failure takes the same fallback
            // as a summarization failure.
            await _historyStore.UpdateSessionSummaryAsync(sessionId, summary, lastOldEntityId, ct);
        }
        catch (Exception ex)
        {
            // In the fallback the older messages are dropped without a summary, and
            // EstimatedTokens covers only the recent ones.
            _logger?.LogWarning(ex,
                "Ошибка суммаризации для сессии {SessionId}, продолжаем без summary", sessionId);
            return new ConversationWindow
            {
                Messages = recentMessages,
                EstimatedTokens = usedTokens,
            };
        }

        var summaryTokens = _tokenEstimator.EstimateTokens(summary);
        return new ConversationWindow
        {
            Summary = summary,
            Messages = recentMessages,
            EstimatedTokens = usedTokens + summaryTokens,
            WasSummarized = true,
        };
    }

    private async Task<string> SummarizeAsync(
        IReadOnlyList<ChatMessage> messages, CancellationToken ct)
    {
        // Flattens the messages into "Role: text" lines. Any role other than User or Assistant,
        // including system, is labelled Tool; a function call shows only its name, and a result
        // shows its Result value as text.
        var conversationText = string.Join("\n",
            messages.Select(message =>
            {
                var role = message.Role == ChatRole.User ? "User"
                    : message.Role == ChatRole.Assistant ? "Assistant" : "Tool";
                var content = message.Contents.OfType<FunctionCallContent>().FirstOrDefault() is { } call
                    ? $"[вызов {call.Name}]"
                    : message.Contents.OfType<FunctionResultContent>().FirstOrDefault() is { } result
                        ? $"[результат: {result.Result}]"
                        : message.Text ?? "";
                return $"{role}: {content}";
            }));

        var summaryMessages = new[]
        {
            new ChatMessage(ChatRole.System, SummarizationPrompt),
            new ChatMessage(ChatRole.User, conversationText),
        };

        var response = await _summarizationClient.GetResponseAsync(summaryMessages, cancellationToken: ct);
        // A null response text is replaced with a fixed placeholder, so callers always receive a
        // non-null summary.
        return response.Text ?? "Контекст предыдущего разговора недоступен.";
    }
}
