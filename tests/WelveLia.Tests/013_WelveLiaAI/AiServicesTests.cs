using System.Text;
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using WelveLia.AI.Models;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Services;
using WelveLia.AI.Services.Clients;
using WelveLia.AI.Services.ConversationHistory;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Discovery.Modules;
using WelveLia.AI.Services.Ingestion;
using WelveLia.AI.Tools;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;
using WelveLia.Mining.Abstractions;
using WelveLia.Mining.Algorithms;
using WelveLia.Mining.Models;
using Xunit;

namespace WelveLia.Tests.AI;

[Collection("LlmEndpoint")]
public class AiServicesTests
{
    private const string Csv =
        "case_id;activity;timestamp;resource;amount\n" +
        "C1;Register;2024-01-01 09:00;Ann;10\n" +
        "C2;Register;2024-01-01 10:00;Bob;\n" +
        "C1;Approve;2024-01-01 11:00;Ann;10\n" +
        "C2;Approve;not a date;Bob;\n" +
        "C2;Reject;2024-01-01 12:00;;\n" +
        "C1;Pay;2024-01-02 09:00;Eve;10\n";

    private static EventLogParseResult Parse() =>
        new EventLogCsvParser().Parse(new MemoryStream(Encoding.UTF8.GetBytes(Csv)));

    [Fact]
    public void Csv_event_log_is_read_into_traces_skipping_bad_rows()
    {
        var result = Parse();

        Assert.Equal(["C1", "C2"], result.Traces.Select(t => t.CaseId));
        Assert.Equal(["Register", "Approve", "Pay"], result.Traces[0].Events.Select(e => e.ActivityName));
        Assert.Equal(["Register", "Reject"], result.Traces[1].Events.Select(e => e.ActivityName));
        Assert.Equal(new DateTime(2024, 1, 1, 9, 0, 0, DateTimeKind.Utc), result.Traces[0].Events[0].Timestamp);
        Assert.Equal("Ann", result.Traces[0].Events[0].Attributes!["resource"]);
        Assert.Equal("10", result.Traces[0].Events[0].Attributes!["amount"]);
        Assert.Null(result.Traces[1].Events[1].Attributes);
        Assert.Equal(1, result.SkippedRows);
        Assert.Contains("not a date", Assert.Single(result.Warnings));
    }

    [Fact]
    public void Csv_without_a_case_column_is_refused()
    {
        var csv = new MemoryStream(Encoding.UTF8.GetBytes("what,when\nx,2024-01-01\n"));
        Assert.Throws<InvalidOperationException>(() => new EventLogCsvParser().Parse(csv));
    }

    private sealed class Discovery : IMiningDiscoveryService, IVariantAnalysisService
    {
        public DirectlyFollowsGraph BuildDfg(IReadOnlyList<EventTrace> traces, DfgOptions? options = null) => new DfgBuilder().Build(traces, options);
        public InductiveMinerResult DiscoverWithInductiveMiner(DirectlyFollowsAggregates aggregates, InductiveMinerOptions? options = null) => new InductiveMiner().Discover(aggregates, options);
        public PetriNet ToPetriNet(ProcessTree tree) => new ProcessTreeToPetriNet().Convert(tree);
        public IReadOnlyList<ProcessVariant> ExtractVariants(IReadOnlyList<EventTrace> traces, int? maxVariants = null) => new VariantExtractor().Extract(traces, maxVariants);
        public PetriNet DiscoverWithHeuristicMiner(IReadOnlyList<EventTrace> traces, HeuristicMinerOptions? options = null) => throw new NotSupportedException();
        public PetriNet DiscoverWithHeuristicMiner(HeuristicMinerInput input, HeuristicMinerOptions? options = null) => throw new NotSupportedException();
        public BpmnGraph ToBpmnGraph(ProcessTree tree) => throw new NotSupportedException();
        public ProcessVariant FindHappyPath(IReadOnlyList<EventTrace> traces) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Mining_module_discovers_graph_variants_and_model_from_the_log()
    {
        var discovery = new Discovery();
        var module = new ProcessMiningModule(discovery, discovery, NullLogger<ProcessMiningModule>.Instance);
        var context = new DiscoveryContext();
        context.Set("mining.traces", Parse().Traces);

        var signals = await module.ProcessAsync(Signal.Create("EventLogPrepared", context.Id), context, default);

        Assert.Equal("MiningCompleted", Assert.Single(signals).Type);
        var dfg = context.Get<DirectlyFollowsGraph>("mining.dfg")!;
        Assert.Contains(dfg.Edges, e => e.Source == "Register" && e.Target == "Approve" && e.Frequency == 1);
        Assert.Contains(dfg.Edges, e => e.Source == "Register" && e.Target == "Reject");
        var variants = context.Get<IReadOnlyList<ProcessVariant>>("mining.variants")!;
        Assert.Equal(2, variants.Count);
        Assert.Equal(DiscoveryAlgorithm.NativeInductiveMiner, context.GetValueOrDefault<DiscoveryAlgorithm>("mining.algorithm"));
        Assert.NotNull(context.Get<PetriNet>("mining.petriNet"));
    }

    private sealed class KnowledgeBase : IKnowledgeBaseService
    {
        public List<string> Questions { get; } = [];
        public Task<string> SearchAndAnswerAsync(string question, int topK = 8, string language = "ru", Guid? filterDocumentId = null, CancellationToken cancellationToken = default)
        {
            Questions.Add(question);
            return Task.FromResult($"BPMN is a notation ({question})");
        }
        public Task IndexDocumentAsync(string filePath, string language = "ru", CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task IndexDocumentsAsync(IEnumerable<string> filePaths, string language = "ru", CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> LoadFromPreGeneratedAsync(string embeddingsJsonPath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<PreGeneratedEmbeddings> GeneratePreEmbeddingsAsync(string documentPath, string? outputPath = null, string language = "ru", string embeddingModel = "unknown", CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }

    [Fact]
    public async Task Agent_calls_the_knowledge_base_tool_through_the_stand_in_llm()
    {
        await using var llm = LlmEndpoint.Create(["--urls", "http://127.0.0.1:0"]);
        await llm.StartAsync();
        var kb = new KnowledgeBase();
        var services = new ServiceCollection().AddSingleton<IKnowledgeBaseService>(kb).BuildServiceProvider();
        var chat = AiClientBuilder.Shared.CreateChatClient(
            new AiProviderSettings { Provider = "OpenAI", ModelId = "m", Endpoint = llm.Urls.First() + "/v1", ApiKey = "k" },
            NullLogger.Instance, ChatClientPurpose.Interactive);
        var agent = new ChatClientAgent(chat, "Answer with the tools.", "kb", tools: [.. new KnowledgeBaseTool(services).AsAITools()]);

        var response = await agent.RunAsync("Use SearchKnowledgeBase {\"query\":\"what is BPMN\"}");

        Assert.Equal(["what is BPMN"], kb.Questions);
        Assert.Contains("BPMN is a notation (what is BPMN)", response.Text);
    }

    // An assistant message with text beside two parallel calls, and the tool message with both results, come back
    // whole from their stored rows, so each later result still has its call.
    [Fact]
    public void Stored_message_keeps_parallel_tool_calls_and_text()
    {
        var calls = new ChatMessage(ChatRole.Assistant, [new TextContent("Считаю."), new FunctionCallContent("c1", "count_cases"), new FunctionCallContent("c2", "count_events")]);
        var results = new ChatMessage(ChatRole.Tool, [new FunctionResultContent("c1", "42"), new FunctionResultContent("c2", "7")]);

        var callsBack = ConversationMessageSerializer.ToChatMessage(ConversationMessageSerializer.ToEntity(calls, Guid.NewGuid()));
        var resultsBack = ConversationMessageSerializer.ToChatMessage(ConversationMessageSerializer.ToEntity(results, Guid.NewGuid()));

        Assert.Equal("Считаю.", callsBack.Text);
        Assert.Equal(["c1", "c2"], callsBack.Contents.OfType<FunctionCallContent>().Select(call => call.CallId));
        Assert.Equal(["c1", "c2"], resultsBack.Contents.OfType<FunctionResultContent>().Select(result => result.CallId));
    }

    private sealed class HistoryStore(List<AiSessionMessage> messages) : IConversationHistoryStore
    {
        public Task<List<AiSessionMessage>> LoadMessagesAsync(Guid sessionId, int limit, CancellationToken ct) => Task.FromResult(messages.ToList());
        public Task<AiSession?> GetSessionAsync(Guid sessionId, CancellationToken ct) => Task.FromResult<AiSession?>(null);
        public Task UpdateSessionSummaryAsync(Guid sessionId, string summary, Guid summaryUpToMessageId, CancellationToken ct) => Task.CompletedTask;
        public Task SaveMessagesAsync(Guid sessionId, IEnumerable<ChatMessage> messages, CancellationToken ct) => throw new NotSupportedException();
    }

    private sealed class TenTokensEach : ITokenEstimator
    {
        public int EstimateTokens(string text) => 10;
        public int EstimateTokens(ChatMessage message) => 10;
        public int EstimateTokens(IEnumerable<ChatMessage> messages) => 10 * messages.Count();
        public int GetContextWindowSize(string modelId) => 10_000;
        public int ReservedForResponse => 0;
    }

    private sealed class NoSummaries : IChatClient
    {
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) => throw new InvalidOperationException("no summaries here");
        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public object? GetService(Type serviceType, object? serviceKey = null) => null;
        public void Dispose() { }
    }

    // With a budget of two messages the boundary falls between a tool call and its result; the result
    // goes with its call, so the window does not start with a tool result the model endpoint refuses.
    [Fact]
    public async Task Conversation_window_keeps_a_tool_result_with_its_call()
    {
        var history = new List<AiSessionMessage>
        {
            new() { Id = Guid.NewGuid(), Role = AuthorRole.User, Message = "Сколько кейсов?" },
            new() { Id = Guid.NewGuid(), Role = AuthorRole.Assistant, ContentType = MessageContentType.FunctionCall, ToolCallId = "c1", ToolName = "count_cases", Message = "{}" },
            new() { Id = Guid.NewGuid(), Role = AuthorRole.Tool, ContentType = MessageContentType.FunctionResult, ToolCallId = "c1", Message = "42" },
            new() { Id = Guid.NewGuid(), Role = AuthorRole.Assistant, Message = "42 кейса." },
        };
        var manager = new ConversationWindowManager(new HistoryStore(history), new TenTokensEach(), new NoSummaries());

        var window = await manager.BuildWindowAsync(Guid.NewGuid(), new ConversationWindowOptions { ModelId = "m", MaxHistoryTokens = 25 });

        Assert.Equal("42 кейса.", Assert.Single(window.Messages).Text);
    }
}
