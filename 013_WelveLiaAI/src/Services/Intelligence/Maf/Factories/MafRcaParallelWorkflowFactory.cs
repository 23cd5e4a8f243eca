using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence.Maf.Factories;

/// <summary>
/// Фабрика параллельного RCA-workflow. Вместо последовательных шагов RCA
/// несколько агентов работают одновременно, а потом их выводы объединяются.
///
/// <para><b>Архитектура через нативный MAF `AgentWorkflowBuilder.BuildConcurrent`:</b>
/// main agent и investigators по активностям работают параллельно, каждый со своим
/// фокусом. Потом результаты агрегируются в один финальный ответ.</para>
///
/// <code>
/// workflow = BuildSequential(
///     name: "rca-parallel-with-aggregation",
///     agents: [
///         BuildConcurrent(
///             name: "rca-parallel-investigation",
///             agents: [
///                 "rca-main", // общий контекст процесса
///                 "activity-investigator-*" × N // по одному на активность
///             ]).AsAIAgent(),
///         "rca-aggregator" // синтез единого отчёта
///     ]).AsAIAgent();
/// </code>
///
/// <para><b>Параллелизм:</b> Wall-clock = ~max(investigator latency) +
/// aggregator latency.</para>
///
/// <para><b>Контекст для агрегатора:</b> MAF `BuildSequential` передаёт output
/// первой стадии (concurrent) как context для второй стадии в виде
/// `Microsoft.Extensions.AI.ChatMessage` с метками источника.</para>
/// </summary>
public sealed class MafRcaParallelWorkflowFactory : IMafAgentFactory
{
    private readonly MafRcaTools _tools;
    private readonly MafActivityInvestigatorFactory _investigatorFactory;
    private readonly SignalRTransparencyChatClient _signalRTransparency;
    private readonly ILoggerFactory _loggerFactory;

    public MafRcaParallelWorkflowFactory(
        IChatClient chatClient,
        MafRcaTools tools,
        MafActivityInvestigatorFactory investigatorFactory,
        SignalRTransparencyChatClient signalRTransparency,
        ILoggerFactory loggerFactory)
    {
        _tools = tools;
        _investigatorFactory = investigatorFactory;
        _signalRTransparency = signalRTransparency;
        _loggerFactory = loggerFactory;

        Manifest = new MafAgentManifest
        {
            Title = "Параллельное RCA расследование",
            Description = "Глубокий анализ корневой причины через параллельных sub-investigators по ключевым активностям. Wall-clock в 3 раза быстрее последовательного RCA.",
            Category = MafAgentCategory.Investigation,
            MinModelTier = MafModelTier.Mid,
            Triggers = ["глубокое расследование", "параллельное rca", "проверь параллельно"],
            EntryPoints = ["ChatMessage", "AlertAction"]
        };
    }

    public string AgentId => "rca-parallel-maf";

    public MafAgentManifest Manifest { get; }

    /// <summary>
    /// Строит workflow: BuildConcurrent(main + N investigators) →
    /// aggregator agent → финальный ответ.
    ///
    /// <para>**Не scope-based**: каждый шаг компонует output-сообщения,
    /// aggregator потребляет concatenated context.</para>
    /// </summary>
    public AIAgent Build(Guid businessProcessId, Guid actorUserId, Guid runId)
    {
        // Bind runId to transparency client
        _signalRTransparency.RunId = runId;

        // Bind tools to BP ID
        _tools.BusinessProcessId = businessProcessId;

        // ---- Stage 1: Parallel investigation ----
        // Main agent: общий контекст (drift + fitness).
        // Investigators: per activity анализ (по списку DefaultActivities).

        var mainAgent = BuildSimpleAgent("rca-main", MainAgentInstructions, withRcaTools: true);

        // One investigator per DefaultActivities entry. ToList builds them all now, before the
        // workflow runs.
        var investigators = DefaultActivities
            .Select(activity => _investigatorFactory.Build(businessProcessId, activity))
            .ToList();

        // ---- Stage 2: Aggregator ----
        // Получает concatenated output от Stage 1.
        // Финальный шаг — синтез всех выводов в единый RCA-отчёт.

        var aggregator = BuildSimpleAgent("rca-aggregator", AggregatorInstructions, withRcaTools: false);

        // ---- Concurrent ----
        // `[main] + [investigator × N]` — MAF BuildConcurrent запускает их параллельно.

        var concurrentPipeline = AgentWorkflowBuilder.BuildConcurrent(
            "rca-parallel-investigation",
            [mainAgent, ..investigators],
            AggregateConcurrentOutputs);

        // BuildSequential([concurrent, aggregator]) — concatenated output
        // (ChatMessage списки от всех 4 агентов) consumed aggregator-ом
        // как context. Parallel-output помечены в resulting messages.

        return AgentWorkflowBuilder.BuildSequential(
            "rca-parallel-with-aggregation",
            [concurrentPipeline.AsAIAgent(
                id: "rca-concurrent-stage",
                name: "Параллельное расследование",
                description: "Main + 3 investigators параллельно"),
                aggregator])
            .AsAIAgent(
                id: this.AgentId,
                name: this.Manifest.Title,
                description: this.Manifest.Description);
    }

    /// <summary>
    /// Агрегирует output от N agents в concurrent batch. Каждому даётся
    /// source tag (`[main RCA]` или `[investigator #N]`), contents
    /// конкатенируются — следующая стадия (BuildSequential aggregator)
    /// получает single list of ChatMessage с contribution-метками.
    /// </summary>
    private static List<ChatMessage> AggregateConcurrentOutputs(
        IList<List<ChatMessage>> outputs)
    {
        var aggregated = new List<ChatMessage>();

        for (var i = 0; i < outputs.Count; i++)
        {
            // With outputs from the main agent and three investigators, the tags are "[main RCA]"
            // and "[investigator #1]" through "[investigator #3]". The number is a position, not
            // an activity name.
            var sourceTag = i == 0 ? "[main RCA]" : $"[investigator #{i}]";

            foreach (var message in outputs[i])
            {
                // Each message is rebuilt from Role and Text only. Non-text contents such as
                // function calls are dropped, and only the tagged text reaches the aggregator.
                aggregated.Add(new ChatMessage(
                    message.Role,
                    $"{sourceTag} {message.Text}"));
            }
        }

        return aggregated;
    }

    private AIAgent BuildSimpleAgent(string id, string instructions, bool withRcaTools)
    {
        // An empty list becomes null below, so a tool-less agent sends no tools at all rather than
        // an empty list.
        var tools = withRcaTools ? _tools.AsAITools().ToList() : new List<AITool>();

        var options = new ChatClientAgentOptions
        {
            Id = id,
            Name = id,
            ChatOptions = new ChatOptions
            {
                Instructions = instructions,
                Tools = tools.Count > 0 ? tools : null,
                MaxOutputTokens = 1500
            }
        };

        return new ChatClientAgent(_signalRTransparency, options, _loggerFactory);
    }

    private const string MainAgentInstructions = """
        Ты — координатор расследования. Дай общий контекст процесса (1 абзац):
        вызови `GetProcessState` и `GetDriftReport`, опиши что видишь в целом.
        Параллельно с тобой 3 sub-investigators анализируют конкретные активности —
        их выводы объединятся с твоим. Будь краток, дай только общую картину.
        """;

    private const string AggregatorInstructions = """
        Ты — finalizer RCA расследования. Тебе придут выводы 4 агентов параллельно:
        - 1 main agent с общим контекстом процесса (drift, fitness).
        - 3 activity investigators с анализом конкретных активностей.

        Объедини их в единый отчёт на русском (3-5 абзацев):
        1. **Что найдено**: ключевые симптомы из main agent.
        2. **По активностям**: краткие выводы investigators (укажи confidence каждого).
        3. **Гипотеза корневой причины**: одна-две вероятные причины с обоснованием
           через триангуляцию из источников выше.
        4. **Confidence итоговая**: низкая если разрозненно, высокая если 2+ источника
           подтверждают одну гипотезу.

        Без сюжетных конструкций — конкретные цифры из contributions.
        """;

    /// <summary>
    /// Both instruction texts and the concurrent stage description say 3 investigators, matching
    /// these three entries. Change them together.
    /// </summary>
    private static readonly string[] DefaultActivities = ["Approve", "Validate", "Notify"];
}
