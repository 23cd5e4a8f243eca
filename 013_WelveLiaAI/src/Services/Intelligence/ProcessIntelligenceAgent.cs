/*
 * Runs a single chat turn through a language model that can call process-analysis tools, either as
 * one complete response or as a stream of chunks. Each request first copies identifiers and
 * context from the incoming IntelligenceContext onto the shared tool instances. It then picks the
 * tools for the page, builds the message list and wraps the chat client in a pipeline built for
 * that request. That pipeline's function invoker turns each tool call into stream events. Any UI
 * blocks found in a tool result go to a ToolCallScope channel, and the model gets only a summary
 * of that result. The non-streaming path drains the channel after the model finishes, while the
 * streaming path interleaves the channel's events with text deltas.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using WelveLia.AI.Configuration;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Services.ConversationHistory;
using WelveLia.AI.Services.Intelligence.Skills;
using WelveLia.AI.Services.Intelligence.Tools;
using WelveLia.AI.Services.Intelligence.Utilities;
using WelveLia.AI.Services.TokenTracking;
using WelveLia.AI.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// All tool instances are injected once and then given new values on every request, so both entry
/// points must assign those values before they call AssembleTools and BuildPipeline.
/// </summary>
public sealed class ProcessIntelligenceAgent(
    IChatClient chatClient,
    DiscoveryTools discoveryTools,
    OperatorTools operatorTools,
    DirectiveTool directiveTool,
    IntelligenceSkillTool skillTool,
    ConfigureProjectTool configureProjectTool,
    ConfigurePropertyTemplatesTool configurePropertyTemplatesTool,
    ConnectOperatorTool connectOperatorTool,
    ProcessMapTool processMapTool,
    ProcessMapAnalysisTool processMapAnalysisTool,
    ProcessMapCreationTool processMapCreationTool,
    OcpmTools ocpmTools,
    OcdmConfigurationTool ocdmConfigTool,
    ComparisonTools comparisonTools,
    BusinessProcessTool businessProcessTool,
    EventLogAttachmentTool eventLogAttachmentTool,
    ChainAnalysisTool chainAnalysisTool,
    CaseAnalysisTool caseAnalysisTool,
    GraphIntentTool graphIntentTool,
    ProcessMetricsTool processMetricsTool,
    PeriodComparisonTool periodComparisonTool,
    AnalyticalMapSearchTool analyticalMapSearchTool,
    SlaTargetTool slaTargetTool,
    AiSessionUserContext sessionUserContext,
    ILoggerFactory loggerFactory,
    IOptions<IntelligenceAgentSettings> settings,
    ILogger<ProcessIntelligenceAgent> logger,
    ITokenUsageLogger tokenUsageLogger) : IProcessIntelligenceAgent
{
    // Маркер ручного инициирования сессии — см. IProcessIntelligenceAgent.
    private const string InitSessionMarker = "__init__";

    // Конструктор и зависимости
    private readonly IChatClient _chatClient = chatClient;
    private readonly ILoggerFactory _loggerFactory = loggerFactory;
    private readonly ITokenUsageLogger _tokenUsageLogger = tokenUsageLogger;
    /// <summary>
    /// Created here rather than injected, so every request served by this agent instance shares the
    /// same interceptor.
    /// </summary>
    private readonly ToolResultInterceptor _toolResultInterceptor = new();
    private readonly DiscoveryTools _discoveryTools = discoveryTools;
    private readonly OperatorTools _operatorTools = operatorTools;
    private readonly DirectiveTool _directiveTool = directiveTool;
    private readonly IntelligenceSkillTool _skillTool = skillTool;
    private readonly ConfigureProjectTool _configureProjectTool = configureProjectTool;
    private readonly ConfigurePropertyTemplatesTool _configurePropertyTemplatesTool = configurePropertyTemplatesTool;
    private readonly ConnectOperatorTool _connectOperatorTool = connectOperatorTool;
    private readonly ProcessMapTool _processMapTool = processMapTool;
    private readonly ProcessMapAnalysisTool _processMapAnalysisTool = processMapAnalysisTool;
    private readonly ProcessMapCreationTool _processMapCreationTool = processMapCreationTool;
    private readonly OcpmTools _ocpmTools = ocpmTools;
    private readonly OcdmConfigurationTool _ocdmConfigTool = ocdmConfigTool;
    private readonly ComparisonTools _comparisonTools = comparisonTools;
    private readonly BusinessProcessTool _businessProcessTool = businessProcessTool;
    private readonly EventLogAttachmentTool _eventLogAttachmentTool = eventLogAttachmentTool;
    private readonly ChainAnalysisTool _chainAnalysisTool = chainAnalysisTool;
    private readonly CaseAnalysisTool _caseAnalysisTool = caseAnalysisTool;
    private readonly GraphIntentTool _graphIntentTool = graphIntentTool;
    private readonly ProcessMetricsTool _processMetricsTool = processMetricsTool;
    private readonly PeriodComparisonTool _periodComparisonTool = periodComparisonTool;
    private readonly AnalyticalMapSearchTool _analyticalMapSearchTool = analyticalMapSearchTool;
    private readonly SlaTargetTool _slaTargetTool = slaTargetTool;
    private readonly AiSessionUserContext _sessionUserContext = sessionUserContext;
    /// <summary>
    /// Read once at construction, so Temperature, MaxTokens and MaxToolCallIterations keep their
    /// startup values for the whole life of this instance.
    /// </summary>
    private readonly IntelligenceAgentSettings _settings = settings.Value;
    private readonly ILogger<ProcessIntelligenceAgent> _logger = logger;

    // ──────────────────── LLM Pipeline с автоперехватом tool-результатов ────────────────────

    /// <summary>
    /// Создаёт per-request IChatClient pipeline: TokenTracking → UseFunctionInvocation с кастомным
    /// FunctionInvoker, который перехватывает результаты инструментов (ToolResultInterceptor)
    /// ДО их кормления в LLM. Блоки и события вызовов отправляются через scope.Writer.
    /// Исключения инструментов пробрасываются дальше после отправки события завершения.
    /// </summary>
    private IChatClient BuildPipeline(ToolCallScope scope)
    {
        // Wraps the injected client in token tracking and function invocation. Because the scope
        // is captured in the invoker closure, each request's tool events go to that request's own
        // channel.
        return new ChatClientBuilder(_chatClient)
            .Use(inner => new TokenTrackingChatClient(
                inner,
                _tokenUsageLogger,
                _loggerFactory.CreateLogger<TokenTrackingChatClient>()))
            .UseFunctionInvocation(loggerFactory: null, configure: fcc =>
            {
                // Caps how many model-to-tool round trips one request may make, using the
                // configured value.
                fcc.MaximumIterationsPerRequest = _settings.MaxToolCallIterations;
                // Replaces the default call of each tool function, so that every invocation passes
                // through the interception and event code below.
                fcc.FunctionInvoker = async (context, ct) =>
                {
                    // The casts expect the call content to be a ToolCallContent and the function
                    // to be an AITool; the call ID links the started, blocks and completed events
                    // for one tool call.
                    var callId = ((ToolCallContent)context.CallContent).CallId;
                    var toolName = ((AITool)context.Function).Name;
                    // The started event is written before the tool runs, so a client sees it even
                    // when the tool then throws. The TryWrite result is ignored here.
                    scope.Writer.TryWrite(new IntelligenceStreamChunk
                    {
                        Type = IntelligenceStreamType.ToolCallStarted,
                        ToolCall = new ToolCallInfo { CallId = callId, ToolName = toolName }
                    });

                    // The stopwatch covers only the tool's own InvokeAsync. It excludes parsing
                    // and channel writes, because it is stopped right after the await in both
                    // paths.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        // The cancellation token is passed through, so a cancelled request also
                        // reaches the running tool.
                        var rawResult = await context.Function.InvokeAsync(context.Arguments, ct);
                        sw.Stop();

                        // Авто-перехват блоков из результата инструмента
                        object? returnValue = rawResult;
                        // Strings are used as they are and other objects go through ToString. A
                        // null result stays null and is later returned unchanged.
                        var rawJson = rawResult as string ?? rawResult?.ToString();
                        _logger.LogInformation(
                            "ToolResult intercept: tool={Tool}, resultType={ResultType}, rawLen={Len}",
                            toolName, rawResult?.GetType().FullName ?? "null", rawJson?.Length ?? 0);
                        // An empty or null result skips interception entirely, and the model then
                        // receives the raw value.
                        if (!string.IsNullOrEmpty(rawJson))
                        {
                            // Parsing is keyed by tool name, so the same JSON can yield different
                            // blocks for different tools.
                            var parsed = _toolResultInterceptor.Parse(toolName, rawJson);
                            _logger.LogInformation("ToolResult parsed: tool={Tool}, blocksCount={Count}, blockTypes={Types}",
                                toolName, parsed.Blocks.Count,
                                string.Join(",", parsed.Blocks.Select(block => block.GetType().Name)));
                            // The result is swapped for the summary only when at least one block
                            // was found. Otherwise the model sees the full raw result. For
                            // example, a result with 2 blocks returns SummaryForLlm, while one
                            // with 0 blocks returns rawResult.
                            if (parsed.Blocks.Count > 0)
                            {
                                // TryWrite returns false once the channel no longer accepts
                                // writes. The blocks are then lost to the client, but the model
                                // still gets the summary below.
                                if (!scope.Writer.TryWrite(new IntelligenceStreamChunk
                                {
                                    Type = IntelligenceStreamType.BlocksEmitted,
                                    ToolCall = new ToolCallInfo { CallId = callId, ToolName = toolName },
                                    Blocks = parsed.Blocks
                                }))
                                {
                                    _logger.LogWarning(
                                        "ToolResult blocks dropped: tool={Tool}, blocks={Count}, types={Types}, channelClosed=true — UI не получит артефакт",
                                        toolName, parsed.Blocks.Count,
                                        string.Join(",", parsed.Blocks.Select(block => block.GetType().Name)));
                                }
                                // The summary replaces the raw result even when the block write
                                // failed, so the model never sees the full payload of a result
                                // that produced blocks.
                                returnValue = parsed.SummaryForLlm;
                            }
                        }

                        // The completed event always follows the blocks event for the same call,
                        // so a consumer reading in order sees started, then blocks, then
                        // completed.
                        scope.Writer.TryWrite(new IntelligenceStreamChunk
                        {
                            Type = IntelligenceStreamType.ToolCallCompleted,
                            ToolCall = new ToolCallInfo { CallId = callId, ToolName = toolName },
                            DurationMs = sw.ElapsedMilliseconds
                        });

                        // The object? cast keeps the lambda's return type nullable, since either
                        // branch may produce null.
                        return (object?)returnValue;
                    }
                    catch
                    {
                        // On failure the completed event is still written with the elapsed time,
                        // so every started event has a matching completed event.
                        sw.Stop();
                        scope.Writer.TryWrite(new IntelligenceStreamChunk
                        {
                            Type = IntelligenceStreamType.ToolCallCompleted,
                            ToolCall = new ToolCallInfo { CallId = callId, ToolName = toolName },
                            DurationMs = sw.ElapsedMilliseconds
                        });
                        // Rethrowing hands the exception to the function-invocation layer, which
                        // decides how the error reaches the model; the cancelled or failed call is
                        // not hidden here.
                        throw;
                    }
                };
            })
            .Build();
    }

    // ──────────────────── Non-streaming ────────────────────

    public async Task<IntelligenceResponse> ProcessMessageAsync(
        IntelligenceContext context,
        string userMessage,
        IReadOnlyList<ChatMessage>? conversationHistory = null,
        CancellationToken cancellationToken = default)
    {
        // 1. Системный промпт
        var systemPrompt = IntelligencePromptBuilder.BuildSystemPrompt(context);

        // Logs only counts and identifiers, so message text and portfolio contents stay out of the
        // log.
        _logger.LogInformation(
            "Intelligence agent: pageId={PageId}, userRole={UserRole}, stage={Stage}, portfolio={PortfolioCount}, skills={SkillCount}",
            context.PageId, context.UserRole, context.GlobalStage,
            context.ProcessPortfolio.Count, context.AvailableSkills.Count);

        // 2. AI-конструктор: передаём сообщение и флаг истории в инструмент карты процессов
        _processMapCreationTool.CurrentUserMessage = userMessage;
        // True only if the history has at least one user-role message. A null history, or one with
        // only assistant and system messages, gives false.
        _processMapCreationTool.HasUserConversationHistory =
            conversationHistory?.Any(m => m.Role == ChatRole.User) == true;

        // 3. Передаём контекст проекта и сущности в инструмент скиллов (для system-level template_vars).
        _skillTool.CurrentSkillContext = context.ProjectState;
        _skillTool.CurrentEntityContext = context.EntityContext;
        // Falls back to the server thread's current UI culture name when the client sent none.
        _skillTool.CurrentUiCulture = context.UiCulture ?? System.Globalization.CultureInfo.CurrentUICulture.Name;

        // 3.5. Per-request IDs для инструментов — идут из клиентского контекста.
        _ocpmTools.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        _ocdmConfigTool.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        // The owner ID comes from the ambient IntelligenceCallContext, not from context.UserId. If
        // it is null or cannot be parsed, AiSystem is used. Unlike sessionUserId below, an
        // all-zero GUID string parses and is kept here.
        _ocdmConfigTool.CurrentOwnerUserId = Guid.TryParse(IntelligenceCallContext.Current?.UserId, out var ocdmOwnerId) ? ocdmOwnerId : SystemActorIds.AiSystem;
        // Comparison tools take the business process ID from the ambient call context, while the
        // other tools take it from ProjectState.
        _comparisonTools.CurrentBusinessProcessId = IntelligenceCallContext.Current?.BusinessProcessId ?? Guid.Empty;
        // User-context для session-scoped инструментов —
        // fallback на SystemActorIds.AiSystem если фронт не передал userId.
        var sessionUserId = Guid.TryParse(context.UserId, out var ctxUid) && ctxUid != Guid.Empty
            ? ctxUid
            : SystemActorIds.AiSystem;
        // Устанавливаем пользователя и роль вызывающего для сессии.
        _sessionUserContext.Set(sessionUserId, context.UserRole);
        // Uses the same sessionUserId given to the session context: a parsed, non-empty
        // context.UserId, or AiSystem otherwise. For example, "abc" or an all-zero GUID both give
        // AiSystem.
        _businessProcessTool.CurrentUserId = sessionUserId;
        _eventLogAttachmentTool.CurrentUserId = sessionUserId;
        // Passed on as is, so the tool sees exactly the attachment list the client sent, null
        // included.
        _eventLogAttachmentTool.CurrentAttachmentIds = context.AttachmentIds;
        // Unlike the other tools, which receive Guid.Empty, this one receives null when there is
        // no active process ID or when that ID is Guid.Empty.
        _eventLogAttachmentTool.CurrentBusinessProcessId =
            (context.ProjectState.ActiveBusinessProcessId is not Guid _currentBpId || _currentBpId == Guid.Empty)
                ? null
                : _currentBpId;

        // Chain-resolution scope и BusinessProcess scope для chain/Case инструментов.
        _chainAnalysisTool.CurrentChains            = context.SelectedChains;
        // Absent process IDs become Guid.Empty for the chain, case, graph, SLA, metrics and period
        // tools alike.
        _chainAnalysisTool.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        _caseAnalysisTool.CurrentBusinessProcessId  = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;

        // Scope snapshot графа + spec-поля в tool.
        _graphIntentTool.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        // The same GraphSnapshot is also given to the metrics tool below, so both tools work from
        // one graph for this request.
        _graphIntentTool.CurrentSnapshot      = context.GraphSnapshot;
        // The field context goes only to the graph intent tool.
        _graphIntentTool.CurrentFieldContext  = context.GraphFieldContext;

        _slaTargetTool.CurrentBusinessProcessId     = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        _processMetricsTool.CurrentBusinessProcessId= context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        _processMetricsTool.CurrentGraph            = context.GraphSnapshot;
        _periodComparisonTool.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        // The analytical map search is scoped by user only. Unlike its neighbours it is given no
        // business process ID.
        _analyticalMapSearchTool.CurrentUserId      = sessionUserId;

        // 4. Собираем tools по странице (с учётом выбранных карт).
        var tools = AssembleTools(context.PageId, hasSelectedMaps: context.Interaction?.Maps.Count > 0);

        // 5. Init-сообщение
        var effectiveMessage = ResolveEffectiveMessage(context.PageId, userMessage);

        // The order is fixed: system prompt first, then any history, then the current user message
        // last.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, systemPrompt)
        };

        // A null or empty history adds nothing, so the model sees only the system prompt and this
        // turn.
        if (conversationHistory is { Count: > 0 })
            messages.AddRange(conversationHistory);

        // If the client sent the init marker, effectiveMessage holds the page's greeting
        // instruction instead of the marker text.
        messages.Add(new ChatMessage(ChatRole.User, effectiveMessage));

        // The tools chosen for this page go in ChatOptions, so the model can only call tools from
        // that set.
        var options = new ChatOptions
        {
            Temperature = _settings.Temperature,
            MaxOutputTokens = _settings.MaxTokens,
            Tools = tools
        };

        // 6. Отправка с автоматическим циклом tool calling (Reader для сбора блоков).
        using var toolCallScope = new ToolCallScope();
        // GetResponseAsync returns only after all tool rounds finish. By then every event from
        // this request is already in the channel.
        var response = await BuildPipeline(toolCallScope).GetResponseAsync(messages, options, cancellationToken);

        // Собираем блоки — Reader вычитывается ДО Dispose.
        var blocks = new List<WelveLia.Application.DTOs.Intelligence.AiBlock>();
        // Only non-empty BlocksEmitted chunks are kept. Started and completed events are read and
        // dropped, and the blocks keep the order their tools ran in.
        while (toolCallScope.Reader.TryRead(out var chunk))
            if (chunk.Type == IntelligenceStreamType.BlocksEmitted && chunk.Blocks is { Count: > 0 })
                blocks.AddRange(chunk.Blocks);

        // Logs -1 when the response has no Text, so a null reply is told apart from an empty
        // string.
        _logger.LogInformation("Intelligence agent завершил: Text.Length={TextLen}, Messages={MsgCount}",
            response.Text?.Length ?? -1, response.Messages.Count);

        // 7. Собираем промежуточные сообщения tool calling
        var intermediateMessages = response.Messages
            .Where(msg => msg.Contents.OfType<FunctionCallContent>().Any()
                       || msg.Contents.OfType<FunctionResultContent>().Any())
            .ToList();

        // The fallback text is used only when the text is blank and no blocks arrived. With at
        // least one block, even empty text is sanitized and returned, since the blocks carry the
        // answer.
        return new IntelligenceResponse
        {
            Message = (string.IsNullOrWhiteSpace(response.Text) && blocks.Count == 0)
                ? "Модель не вернула ответ. Попробуйте ещё раз."
                : LlmStreamSanitizer.SanitizeOneShot(response.Text),
            IntermediateMessages = intermediateMessages.Count > 0 ? intermediateMessages : null,
            DataBlocks = blocks.Count > 0 ? blocks : null
        };
    }

    // ──────────────────── Streaming ────────────────────

    public async IAsyncEnumerable<IntelligenceStreamChunk> ProcessMessageStreamingAsync(
        IntelligenceContext context,
        string userMessage,
        ConversationWindow conversationWindow,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Built from the same IntelligenceContext as in the non-streaming path, so both paths give
        // the model the same system prompt.
        var systemPrompt = IntelligencePromptBuilder.BuildSystemPrompt(context);

        // hasSummary logs whether a summary of older turns exists without logging its text.
        _logger.LogInformation(
            "Intelligence agent streaming: pageId={PageId}, userRole={UserRole}, stage={Stage}, portfolio={PortfolioCount}, historyMessages={HistoryCount}, hasSummary={HasSummary}",
            context.PageId, context.UserRole, context.GlobalStage,
            context.ProcessPortfolio.Count,
            conversationWindow.Messages.Count,
            !string.IsNullOrEmpty(conversationWindow.Summary));

        // AI-конструктор
        _processMapCreationTool.CurrentUserMessage = userMessage;
        // ConversationWindow.Messages is not checked for null here, unlike the nullable history in
        // the non-streaming method.
        _processMapCreationTool.HasUserConversationHistory =
            conversationWindow.Messages.Any(m => m.Role == ChatRole.User);

        // Передаём контекст проекта и сущности в инструмент скиллов (для system-level template_vars).
        _skillTool.CurrentSkillContext = context.ProjectState;
        _skillTool.CurrentEntityContext = context.EntityContext;
        // Uses the same culture fallback as the non-streaming path.
        _skillTool.CurrentUiCulture = context.UiCulture ?? System.Globalization.CultureInfo.CurrentUICulture.Name;

        _ocpmTools.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        _ocdmConfigTool.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        // Same ambient-context rule as in the non-streaming path: an unparseable or missing user
        // ID falls back to AiSystem.
        _ocdmConfigTool.CurrentOwnerUserId = Guid.TryParse(IntelligenceCallContext.Current?.UserId, out var streamOwnerId) ? streamOwnerId : SystemActorIds.AiSystem;
        _comparisonTools.CurrentBusinessProcessId = IntelligenceCallContext.Current?.BusinessProcessId ?? Guid.Empty;
        // Any ID that is unparseable or all-zero maps to AiSystem before it is given to any tool.
        var sessionUserId = Guid.TryParse(context.UserId, out var ctxUid) && ctxUid != Guid.Empty
            ? ctxUid
            : SystemActorIds.AiSystem;
        _eventLogAttachmentTool.CurrentUserId = sessionUserId;
        // Устанавливаем пользователя и роль вызывающего для streaming-сессии тоже.
        _sessionUserContext.Set(sessionUserId, context.UserRole);
        // The assignments match the non-streaming method in values, though some run in a different
        // order. Each one only sets a property, so the order does not change the result.
        _eventLogAttachmentTool.CurrentAttachmentIds = context.AttachmentIds;
        // Null again covers both a missing ID and Guid.Empty, the same as in the non-streaming
        // path.
        _eventLogAttachmentTool.CurrentBusinessProcessId =
            (context.ProjectState.ActiveBusinessProcessId is not Guid _currentBpIdStream || _currentBpIdStream == Guid.Empty)
                ? null
                : _currentBpIdStream;

        // Chain-resolution scope (тот же что в non-streaming).
        _chainAnalysisTool.CurrentChains            = context.SelectedChains;
        _chainAnalysisTool.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        _caseAnalysisTool.CurrentBusinessProcessId  = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;

        // Scope snapshot графа + spec-поля в tool (streaming-метод симметричен non-streaming).
        _graphIntentTool.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        _graphIntentTool.CurrentSnapshot        = context.GraphSnapshot;
        _graphIntentTool.CurrentFieldContext    = context.GraphFieldContext;

        _slaTargetTool.CurrentBusinessProcessId     = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        _processMetricsTool.CurrentBusinessProcessId= context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;
        // The metrics tool and the graph intent tool share the same snapshot reference.
        _processMetricsTool.CurrentGraph            = context.GraphSnapshot;
        _periodComparisonTool.CurrentBusinessProcessId = context.ProjectState.ActiveBusinessProcessId ?? Guid.Empty;

        _businessProcessTool.CurrentUserId = sessionUserId;
        // Both user-scoped tools get the resolved sessionUserId, never the raw context.UserId.
        _analyticalMapSearchTool.CurrentUserId = sessionUserId;

        // A null Interaction makes the comparison false, so the tools are assembled as if no maps
        // were selected.
        var tools = AssembleTools(context.PageId, hasSelectedMaps: context.Interaction?.Maps.Count > 0);

        // Init-сообщение
        var effectiveMessage = ResolveEffectiveMessage(context.PageId, userMessage);

        // When a summary exists, the model sees two system messages, the prompt and then the
        // summary, followed by the windowed history and the current message.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, systemPrompt)
        };

        // Если есть summary предыдущего разговора — вставляем его как отдельное
        // system-сообщение перед историей
        if (!string.IsNullOrEmpty(conversationWindow.Summary))
            messages.Add(new ChatMessage(ChatRole.System, $"Краткое содержание предыдущего разговора:\n{conversationWindow.Summary}"));

        // The windowed messages go in unchanged after the summary, so older turns appear only
        // through the summary text.
        messages.AddRange(conversationWindow.Messages);
        messages.Add(new ChatMessage(ChatRole.User, effectiveMessage));

        var options = new ChatOptions
        {
            Temperature = _settings.Temperature,
            MaxOutputTokens = _settings.MaxTokens,
            Tools = tools
        };

        // Holds only sanitized text. The Completed chunk's message therefore matches exactly the
        // concatenated TextDelta chunks sent to the client.
        var fullResponse = new StringBuilder();
        // Set from the channel events rather than from the model output, because blocks arrive
        // only through the tool invoker.
        var anyBlocksEmitted = false;
        // The sanitizer keeps state across chunks and may hold back text, which Flush releases
        // after the stream ends.
        var sanitizer        = new LlmStreamSanitizer();

        // Scope освобождается при dispose итератора (после последнего MoveNext).
        using var toolCallScope = new ToolCallScope();

        // Tools run inside this enumeration, so their events pile up in the channel between model
        // updates.
        await foreach (var update in BuildPipeline(toolCallScope).GetStreamingResponseAsync(messages, options, cancellationToken))
        {
            // Yield накопленных tool-событий и блоков перед текстом очередного LLM-update.
            while (toolCallScope.Reader.TryRead(out var blockChunk))
            {
                // Only a BlocksEmitted chunk that actually carries blocks counts toward
                // suppressing the empty-reply fallback.
                if (blockChunk.Type == IntelligenceStreamType.BlocksEmitted
                    && blockChunk.Blocks is { Count: > 0 })
                    anyBlocksEmitted = true;
                // All tool events are forwarded as they are, started and completed included.
                // Draining before the text keeps them ahead of the text in the update that follows
                // them.
                yield return blockChunk;
            }

            // Non-text contents such as function calls and results are skipped, so they reach the
            // client only through the channel events.
            foreach (var content in update.Contents)
            {
                // The pattern also rejects empty strings, so zero-length text never reaches the
                // sanitizer.
                if (content is TextContent { Text.Length: > 0 } textContent)
                {
                    var safe = sanitizer.SanitizeChunk(textContent.Text);
                    // An empty result means the sanitizer is holding or removing text. No empty
                    // delta is sent in that case.
                    if (safe.Length == 0)
                        continue;
                    fullResponse.Append(safe);
                    yield return new IntelligenceStreamChunk
                    {
                        Type      = IntelligenceStreamType.TextDelta,
                        TextDelta = safe
                    };
                }
            }
        }

        // Releases whatever the sanitizer still holds. Without this, the end of the reply could be
        // cut off.
        var tail = sanitizer.Flush();
        if (tail.Length > 0)
        {
            fullResponse.Append(tail);
            yield return new IntelligenceStreamChunk
            {
                Type      = IntelligenceStreamType.TextDelta,
                TextDelta = tail
            };
        }

        // Collects events written after the last model update, such as those from a final tool
        // call, which the loop above would not yet have read.
        while (toolCallScope.Reader.TryRead(out var blockChunk))
        {
            if (blockChunk.Type == IntelligenceStreamType.BlocksEmitted
                && blockChunk.Blocks is { Count: > 0 })
                anyBlocksEmitted = true;
            yield return blockChunk;
        }

        // The fallback is sent only when no sanitized text and no blocks reached the client.
        // Tool-call events alone do not prevent it.
        if (fullResponse.Length == 0 && !anyBlocksEmitted)
        {
            // The same fallback text is put both in the delta and in the final message, so the two
            // stay equal.
            fullResponse.Append("Модель не вернула ответ. Попробуйте ещё раз.");
            yield return new IntelligenceStreamChunk
            {
                Type      = IntelligenceStreamType.TextDelta,
                TextDelta = "Модель не вернула ответ. Попробуйте ещё раз."
            };
        }

        // Always the last chunk. Its final response carries only the message text, and blocks are
        // delivered only through earlier chunks.
        yield return new IntelligenceStreamChunk
        {
            Type = IntelligenceStreamType.Completed,
            FinalResponse = new IntelligenceResponse { Message = fullResponse.ToString() }
        };
    }

    // ──────────────────── Tool assembly ────────────────────

    public int EstimateToolSchemaTokens(string pageId, ITokenEstimator tokenEstimator)
        => ToolSchemaTokenEstimator.Estimate(AssembleTools(pageId), tokenEstimator);

    /// <summary>
    /// The init marker is resolved first, so the estimate counts the full greeting instruction
    /// rather than the short marker.
    /// </summary>
    public int EstimateCurrentMessageTokens(string pageId, string userMessage, ITokenEstimator tokenEstimator)
        => tokenEstimator.EstimateTokens(new ChatMessage(ChatRole.User, ResolveEffectiveMessage(pageId, userMessage)));

    /// <summary>
    /// Маркер <see cref="InitSessionMarker"/> — клиент запрашивает приветствие
    /// ("пользователь открыл страницу X") без реального пользовательского ввода.
    /// Вместо маркера подставляется init-сообщение для страницы.
    /// </summary>
    private static string ResolveEffectiveMessage(string pageId, string userMessage)
        => userMessage == InitSessionMarker
            ? BuildInitMessage(pageId)
            : userMessage;

    /// <summary>
    /// The estimate path calls this without hasSelectedMaps. Its count therefore matches the case
    /// where no maps are selected, including the process map analysis tools on the pages that add
    /// them.
    /// </summary>
    private List<AITool> AssembleTools(string pageId, bool hasSelectedMaps = false)
    {
        // A new list is built on every call, so the page-specific additions never carry over to
        // another request.
        var tools = new List<AITool>();

        // Общие инструменты (все страницы)
        tools.AddRange(_operatorTools.AsAITools());
        tools.AddRange(_connectOperatorTool.AsAITools());
        tools.AddRange(_skillTool.AsAITools());
        tools.AddRange(_processMapCreationTool.AsAITools());
        // With maps selected, the process map tool is asked only for its fragment-reading tools.
        tools.AddRange(_processMapTool.AsAITools(readFragmentsOnly: hasSelectedMaps));
        tools.AddRange(_configureProjectTool.AsAITools());
        tools.AddRange(_configurePropertyTemplatesTool.AsAITools());
        tools.AddRange(_businessProcessTool.AsAITools());
        tools.AddRange(_eventLogAttachmentTool.AsAITools());
        // Chain/Case analysis — доступны на всех страницах.
        tools.AddRange(_chainAnalysisTool.AsAITools());
        tools.AddRange(_caseAnalysisTool.AsAITools());
        // Граф, SLA и метрики процесса
        tools.AddRange(_graphIntentTool.AsAITools());
        tools.AddRange(_slaTargetTool.AsAITools());
        tools.AddRange(_processMetricsTool.AsAITools());
        // Period / Analytical
        tools.AddRange(_periodComparisonTool.AsAITools());
        tools.AddRange(_analyticalMapSearchTool.AsAITools());

        // Matching is exact and case-sensitive, so a value such as "Home" falls through to the
        // default branch.
        switch (pageId)
        {
            // Only the home and process-intelligence pages add the OCPM and OCDM configuration
            // tools.
            case "home":
                tools.AddRange(_discoveryTools.AsAITools());
                tools.AddRange(_comparisonTools.AsAITools());
                tools.AddRange(_ocpmTools.AsAITools());
                tools.AddRange(_ocdmConfigTool.AsAITools());
                break;

            // The canvas page gets no directive tool, unlike process-intelligence and the default
            // branch.
            case "canvas":
                // The map analysis tools are added only without a map selection. When maps are
                // selected, the fragment-only tools added earlier are the model's only map access.
                if (!hasSelectedMaps) tools.AddRange(_processMapAnalysisTool.AsAITools());
                tools.AddRange(_discoveryTools.AsAITools());
                tools.AddRange(_comparisonTools.AsAITools());
                break;

            // This page combines the default set with the OCPM and OCDM configuration tools.
            case "process-intelligence":
                tools.AddRange(_discoveryTools.AsAITools());
                tools.AddRange(_comparisonTools.AsAITools());
                tools.AddRange(_directiveTool.AsAITools());
                if (!hasSelectedMaps) tools.AddRange(_processMapAnalysisTool.AsAITools());
                tools.AddRange(_ocpmTools.AsAITools());
                tools.AddRange(_ocdmConfigTool.AsAITools());
                break;

            // The task mining page adds only the discovery and comparison tools on top of the
            // common set.
            case "taskmining":
                tools.AddRange(_discoveryTools.AsAITools());
                tools.AddRange(_comparisonTools.AsAITools());
                break;

            // Any other or unknown page ID, empty included, gets discovery, comparison and
            // directive tools, plus map analysis when no maps are selected.
            default:
                tools.AddRange(_discoveryTools.AsAITools());
                tools.AddRange(_comparisonTools.AsAITools());
                tools.AddRange(_directiveTool.AsAITools());
                if (!hasSelectedMaps) tools.AddRange(_processMapAnalysisTool.AsAITools());
                break;
        }

        // Logs the count for every call, including the token-estimation calls, not just those that
        // lead to a model request.
        _logger.LogInformation("Intelligence agent: собрано {ToolCount} tools для pageId={PageId}",
            tools.Count, pageId);

        return tools;
    }

    // ──────────────────── Init-message по странице ────────────────────

    private static string BuildInitMessage(string pageId) => pageId switch
    {
        // Home init is passive greeting only. Do not claim specific available
        // capabilities such as process analysis/import here: the model may echo
        // those phrases as "allowed" and invent a capability not in tools.
        "home" =>
            "Пользователь открыл главную страницу. Поздоровайся кратко и предложи пользователю написать свой вопрос. Не вызывай инструменты: пользователь ещё не поручил задачу. Не анализируй проект, не перечисляй процессы, аномалии и возможности, не предлагай настройку, подключение данных или запуск анализа.",

        "canvas" =>
            "Пользователь открыл редактор карт процессов. Поздоровайся кратко и предложи пользователю написать свой вопрос. Не вызывай инструменты: пользователь ещё не поручил задачу. Не анализируй проект, не перечисляй процессы, аномалии и возможности, не предлагай настройку, подключение данных или запуск анализа. Контекст страницы: моделирование процессов, уровни иерархии, нотации.",

        "process-intelligence" =>
            "Пользователь открыл страницу аналитики процессов. Поздоровайся кратко и предложи пользователю написать свой вопрос. Не вызывай инструменты: пользователь ещё не поручил задачу. Не анализируй проект, не перечисляй процессы, аномалии и возможности, не предлагай настройку, подключение данных или запуск анализа. Контекст страницы: анализ данных, DFG, варианты, drift, мониторинг.",

        "taskmining" =>
            "Пользователь открыл страницу таск-майнинга. Поздоровайся кратко и предложи пользователю написать свой вопрос. Не вызывай инструменты: пользователь ещё не поручил задачу. Не анализируй проект, не перечисляй процессы, аномалии и возможности, не предлагай настройку, подключение данных или запуск анализа. Контекст страницы: запись задач, анализ паттернов, автоматизация.",

        _ =>
            "Пользователь открыл страницу приложения. Поздоровайся кратко и предложи пользователю написать свой вопрос. Не вызывай инструменты: пользователь ещё не поручил задачу. Не анализируй проект, не перечисляй процессы, аномалии и возможности, не предлагай настройку, подключение данных или запуск анализа."
    };
}
