/*
 * Runs one chat turn through the process intelligence agent, either as a stream of chunks or as a
 * single response. Both paths first call PrepareContextAsync, which fills the shared request
 * context, reads one overview per selected map, builds the intelligence context and asks the
 * window manager for a conversation window. That window is sized with token estimates for the
 * system prompt, the tool schemas and the current message. Before the agent runs, SetCallContext
 * sets the ambient call info and token scope. Only the non-streaming path writes the agent loop's
 * messages to the history store here.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Services.ConversationHistory;
using WelveLia.AI.Services.ProcessDescriptions;
using WelveLia.AI.Services.TokenTracking;
using WelveLia.Application.Interfaces.Ai;

namespace WelveLia.AI.Services.Intelligence;

public sealed class IntelligenceChatOrchestrator
{
    private readonly IProcessIntelligenceAgent agent;
    private readonly IIntelligenceContextBuilder contextBuilder;
    private readonly IConversationWindowManager windowManager;
    private readonly IConversationHistoryStore historyStore;
    private readonly ITokenEstimator tokenEstimator;
    private readonly IAiSettingsProvider settingsProvider;
    /// <summary>
    /// Shared per-request state. PrepareContextAsync calls Initialize on it before reading its
    /// Selection, so it holds the data of the latest request prepared by this instance.
    /// </summary>
    private readonly WelveLia.AI.Models.Interaction.AiRequestContext modelRequest;
    private readonly ProcessDescriptionService descriptions;
    private readonly ILogger<IntelligenceChatOrchestrator> logger;

    public IntelligenceChatOrchestrator(
        IProcessIntelligenceAgent agent,
        IIntelligenceContextBuilder contextBuilder,
        IConversationWindowManager windowManager,
        IConversationHistoryStore historyStore,
        ITokenEstimator tokenEstimator,
        IAiSettingsProvider settingsProvider,
        WelveLia.AI.Models.Interaction.AiRequestContext modelRequest,
        ProcessDescriptionService descriptions,
        ILogger<IntelligenceChatOrchestrator> logger)
    {
        this.agent = agent;
        this.contextBuilder = contextBuilder;
        this.windowManager = windowManager;
        this.historyStore = historyStore;
        this.tokenEstimator = tokenEstimator;
        this.settingsProvider = settingsProvider;
        this.modelRequest = modelRequest;
        this.descriptions = descriptions;
        this.logger = logger;
    }

    public async IAsyncEnumerable<IntelligenceStreamChunk> ProcessStreamingAsync(
        IntelligenceOrchestratorRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The async iterator defers this preparation until enumeration starts.
        var (context, window) = await PrepareContextAsync(request, ct);

        // The await using disposes the agent's enumerator when the loop ends, including when the
        // consumer stops enumerating early.
        await using var chunks = agent
            .ProcessMessageStreamingAsync(
                context,
                request.Message,
                window,
                ct)
            .GetAsyncEnumerator();
        // A value set in an async iterator does not flow past its yield return, so the ambient
        // call info and token scope are set again before each step of the agent.
        while (true)
        {
            SetCallContext(request);
            if (!await chunks.MoveNextAsync())
                yield break;
            yield return chunks.Current;
        }
    }

    public async Task<IntelligenceChatResult> ProcessAsync(
        IntelligenceOrchestratorRequest request,
        CancellationToken ct = default)
    {
        var (context, window) = await PrepareContextAsync(request, ct);
        // This is called after the awaited preparation returns, so the ambient values are still
        // set when the agent call starts.
        SetCallContext(request);
        // This path passes only window.Messages, while the streaming path passes the whole window.
        var response = await agent.ProcessMessageAsync(
            context,
            request.Message,
            window.Messages,
            ct);

        // Сохраняем ВСЕ новые сообщения loop'а atomic'ом: user вход + промежуточные
        // assistant(tool_calls) и tool results + финальный assistant.
        if (response.IntermediateMessages is { Count: > 0 })
        {
            // The save is skipped when IntermediateMessages is null or empty. The messages are
            // stored under the request's session id.
            await historyStore.SaveMessagesAsync(
                request.SessionId,
                response.IntermediateMessages,
                ct);
        }

        return new IntelligenceChatResult { Response = response };
    }

    private async Task<(IntelligenceContext context, ConversationWindow window)> PrepareContextAsync(
        IntelligenceOrchestratorRequest request,
        CancellationToken ct)
    {
        // Guid.Parse throws if UserId is not a GUID string, so a bad id fails before any context
        // is built. When the request carries no Interaction, a new context is created with only
        // UiCulture set.
        modelRequest.Initialize(
            AiSessionUserContext.BuildUserDto(Guid.Parse(request.UserId), request.UserRole),
            request.Interaction ?? new WelveLia.AI.Models.Interaction.AiInteractionContext
            {
                UiCulture = request.UiCulture
            },
            request.Message);

        var selectedMapOverviews = new List<ProcessModelOverview>();
        // Overviews are read one at a time in map index order, so selectedMapOverviews lines up
        // with Selection.Maps. With no selected maps the list stays empty.
        for (var mapIndex = 0; mapIndex < modelRequest.Selection.Maps.Count; mapIndex++)
        {
            var overview = await descriptions.ReadOverviewAsync(modelRequest, mapIndex, ct);
            selectedMapOverviews.Add(overview);
        }

        var context = await contextBuilder.BuildAsync(
            new BuildContextRequest
            {
                UserId = request.UserId,
                SessionId = request.SessionId,
                PageId = request.PageId,
                UiCulture = request.UiCulture,
                UserRole = request.UserRole,
                ActiveDiscoveryContextId = request.DiscoveryContextId,
                EntityContext = request.EntityContext,
                Interaction = modelRequest.Selection,
                SelectedMapOverviews = selectedMapOverviews,
                AttachmentIds = request.AttachmentIds,
                SelectedChains = request.SelectedChains
            },
            ct);

        // The model id is resolved before the window is built because the window options need it.
        var modelId = await ResolveModelIdAsync(ct);
        var systemPrompt = IntelligencePromptBuilder.BuildSystemPrompt(context);

        // The budget inputs are the token counts already used by the system prompt built from this
        // context, the tool schemas for the page and the current message, along with the current
        // message id.
        var window = await windowManager.BuildWindowAsync(
            request.SessionId,
            new ConversationWindowOptions
            {
                ModelId = modelId,
                SystemPromptTokens = tokenEstimator.EstimateTokens(systemPrompt),
                ToolSchemaTokens = agent.EstimateToolSchemaTokens(context.PageId, tokenEstimator),
                CurrentMessageTokens = agent.EstimateCurrentMessageTokens(
                    context.PageId,
                    request.Message,
                    tokenEstimator),
                CurrentMessageId = request.CurrentUserMessageId
            },
            ct);

        return (context, window);
    }

    /// <summary>
    /// Sets the ambient call info and token scope that the agent call reads. The method is not
    /// async, so the values stay set in the caller; ones set inside an awaited async method revert
    /// when it returns.
    /// </summary>
    private static void SetCallContext(IntelligenceOrchestratorRequest request)
    {
        IntelligenceCallContext.Current = new IntelligenceCallContext.CallInfo(
            request.SessionId, request.UserId, request.PageId, request.DiscoveryContextId, request.UserRole,
            ResolveBusinessProcessId(request.EntityContext));
        // The token scope records this work as a "chat" operation, with the session id stored as a
        // string.
        TokenOperationScope.Current = new TokenOperationScope
        {
            OperationType = "chat",
            UserId = request.UserId,
            SessionId = request.SessionId.ToString()
        };
    }

    private async Task<string> ResolveModelIdAsync(CancellationToken ct)
    {
        try
        {
            var aiSettings = await settingsProvider.GetAiSettingsAsync(ct);
            // "gpt-4o" is returned when the settings are null or have no ModelId. If the settings
            // exist but Completion is null, the dereference throws and the catch below returns the
            // same default.
            return aiSettings?.Completion.ModelId ?? "gpt-4o";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Не удалось получить ModelId из настроек, используем дефолт");
            return "gpt-4o";
        }
    }

    /// <summary>
    /// Достаёт BusinessProcessId (token-tracking map ref) из упакованного EntityContext'а.
    /// </summary>
    private static Guid? ResolveBusinessProcessId(IReadOnlyDictionary<string, JsonElement>? entityContext)
    {
        if (entityContext is null)
            return null;

        if (!entityContext.TryGetValue("businessProcessId", out var element))
            return null;

        // Only a JSON string can yield an id. A number or an object under "businessProcessId"
        // gives null, and so does a string that Guid.TryParse rejects, such as "abc".
        if (element.ValueKind != JsonValueKind.String)
            return null;

        var raw = element.GetString();
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        return Guid.TryParse(raw, out var pid) ? pid : null;
    }
}
