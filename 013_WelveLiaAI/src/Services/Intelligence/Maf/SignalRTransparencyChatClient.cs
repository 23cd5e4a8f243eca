using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// `IChatClient` decorator для прозрачности MAF-расследований. Оборачивает
/// inner IChatClient и эмитит SignalR-события на каждой итерации: номер итерации,
/// накопленные tokens и вызванные tools с кратким описанием args.
///
/// <para><b>Граничные случаи:</b></para>
/// <list type="bullet">
///   <item>`RunId` устанавливается фабрикой агента перед вызовом агента.
///         Если не задан — события не эмитятся (нечего мапить на группу).</item>
///   <item>Tokens считаются через `ChatResponse.Usage` если провайдер его
///         возвращает; иначе счётчики не растут.</item>
///   <item>Сбой broadcast не прерывает ответ — пишется warning в лог.</item>
/// </list>
///
/// <para><b>Плюс паттерна:</b> основные агенты получают прозрачность почти
/// бесплатно — нужно просто обернуть inner client в этот декоратор.</para>
///
/// <para><b>Threading-safety:</b> Внутренний state (_iteration, _cumulative*)
/// сбрасывается при каждом присвоении `RunId`, что даёт свежий iteration counter
/// для каждого запуска.</para>
/// </summary>
public sealed class SignalRTransparencyChatClient : DelegatingChatClient
{
    private readonly IIntelligenceHubBroadcaster _broadcaster;
    private readonly ILogger<SignalRTransparencyChatClient> _logger;

    /// <summary>
    /// Per-run counters are plain fields without locking. They accumulate over every call made
    /// while the same RunId is set.
    /// </summary>
    private int _iteration;
    private int _cumulativeInputTokens;
    private int _cumulativeOutputTokens;
    private int _cumulativeCacheReadTokens;
    private int _cumulativeCacheWriteTokens;
    private Guid _runId;

    public SignalRTransparencyChatClient(
        IChatClient innerClient,
        IIntelligenceHubBroadcaster broadcaster,
        ILogger<SignalRTransparencyChatClient> logger)
        : base(innerClient)
    {
        _broadcaster = broadcaster;
        _logger = logger;
    }

    /// <summary>
    /// Устанавливается перед вызовом агента. Сброс counters
    /// при каждой новой установке — каждое расследование стартует с iteration=0.
    /// </summary>
    public Guid RunId
    {
        get => _runId;
        // Any assignment, even of the same Guid, restarts the iteration number and all token
        // totals at zero.
        set
        {
            _runId = value;
            _iteration = 0;
            _cumulativeInputTokens = 0;
            _cumulativeOutputTokens = 0;
            _cumulativeCacheReadTokens = 0;
            _cumulativeCacheWriteTokens = 0;
        }
    }

    public override async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty marks "not set". The call passes straight through with no counting and no
        // events.
        if (RunId == Guid.Empty)
        {
            _logger.LogDebug("SignalRTransparencyChatClient: RunId не установлен — события не эмитятся");
            return await base.GetResponseAsync(messages, options, cancellationToken);
        }

        var response = await base.GetResponseAsync(messages, options, cancellationToken);

        // Iterations are counted only after the inner call returns. A call that throws is not
        // counted and emits nothing.
        _iteration++;

        // Mutate counters → emit AgentIterationPayload
        if (response.Usage is { } usage)
        {
            // A missing count adds zero. Totals are cumulative for the run: calls with 1000 and
            // then 1500 input tokens report 1000, then 2500.
            _cumulativeInputTokens += (int)(usage.InputTokenCount ?? 0);
            _cumulativeOutputTokens += (int)(usage.OutputTokenCount ?? 0);

            if (usage.AdditionalCounts is { } extra)
            {
                // Cache counts are read only under these exact keys. A provider using other keys
                // leaves the cache totals at zero.
                if (extra.TryGetValue("CacheReadTokens", out var cacheRead))
                    _cumulativeCacheReadTokens += (int)cacheRead;
                if (extra.TryGetValue("CacheWriteTokens", out var cacheWrite))
                    _cumulativeCacheWriteTokens += (int)cacheWrite;
            }
        }

        // Broadcast per-iteration event
        await TryBroadcastAsync(() => _broadcaster.SendAgentIterationAsync(
            RunId,
            new AgentIterationPayload(
                RunId,
                _iteration,
                _cumulativeInputTokens,
                _cumulativeOutputTokens,
                _cumulativeCacheReadTokens,
                _cumulativeCacheWriteTokens,
                DateTime.UtcNow),
            cancellationToken));

        // Broadcast tool calls detected in response (FunctionCallContent в response.Messages.Contents)
        var toolCalls = (response.Messages ?? [])
            .SelectMany(message => message.Contents)
            .OfType<FunctionCallContent>();

        // One event is sent per function call in the response. Calls are reported when the model
        // requests them, before any result exists, so result and duration go out as null and 0.
        foreach (var call in toolCalls)
        {
            var argsSummary = SummarizeArgs(call.Arguments);
            await TryBroadcastAsync(() => _broadcaster.SendAgentToolCalledAsync(
                RunId,
                new AgentToolCalledPayload(
                    RunId,
                    call.Name ?? "<unknown>",
                    argsSummary,
                    null,
                    0,
                    DateTime.UtcNow),
                cancellationToken));
        }

        return response;
    }

    private static string SummarizeArgs(IDictionary<string, object?>? arguments)
    {
        // Null and empty argument maps both summarize as "{}".
        if (arguments is null || arguments.Count == 0)
            return "{}";

        // Сериализуем args и обрезаем до 200 символов.
        try
        {
            var json = System.Text.Json.JsonSerializer.Serialize(arguments);
            // For example, a 350-character JSON becomes its first 200 characters plus an ellipsis.
            return json.Length > 200 ? json[..200] + "…" : json;
        }
        catch
        {
            // A serialization failure yields a placeholder instead of stopping the tool-call
            // event.
            return "{...}";
        }
    }

    /// <summary>
    /// Exceptions are logged and swallowed so the model response is still returned to the agent.
    /// </summary>
    private async Task TryBroadcastAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // SignalR hub может быть недоступен (корректная деградация) — лог warning.
            _logger.LogWarning(ex, "SignalRTransparencyChatClient: сбой broadcast (продолжаем без события)");
        }
    }
}
