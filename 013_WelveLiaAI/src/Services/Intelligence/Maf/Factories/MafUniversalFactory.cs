/*
 * Builds the broadest assistant agent by merging the AI functions of eight tool classes into a
 * single list. That list is attached, together with the name and instructions from
 * UniversalAgentSettings, to a ChatClientAgent routed through the transparency decorator. The
 * constructor stores the tool objects, a settings snapshot and the manifest. Build binds the run
 * id, assembles the tool list in a fixed order and creates the agent.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Configuration;
using WelveLia.AI.Services.Intelligence.Tools;
using WelveLia.AI.Tools;

namespace WelveLia.AI.Services.Intelligence.Maf.Factories;

/// <summary>
/// Фабрика Универсального Персонального Ассистента WelveLia на MAF.
///
/// <para><b>Что делает:</b> полный набор инструментов — map / map creation /
/// knowledgebase / documentation / directive / monitor / operator / discovery —
/// на основе `UniversalAgentSettings.Instructions`.</para>
/// </summary>
public sealed class MafUniversalFactory : IMafAgentFactory
{
    private readonly ProcessMapTool _processMapTool;
    private readonly ProcessMapCreationTool _processMapCreationTool;
    private readonly KnowledgeBaseTool _knowledgeBaseTool;
    private readonly DocumentationTool _documentationTool;
    private readonly DirectiveTool _directiveTool;
    private readonly MonitorTool _monitorTool;
    private readonly OperatorTools _operatorTools;
    private readonly DiscoveryTools _discoveryTools;
    /// <summary>
    /// This same decorator instance wraps every agent built here, and its RunId decides which run's
    /// SignalR group receives the events.
    /// </summary>
    private readonly SignalRTransparencyChatClient _signalRTransparency;
    private readonly ILoggerFactory _loggerFactory;
    private readonly UniversalAgentSettings _settings;

    public MafUniversalFactory(
        IChatClient chatClient,
        ProcessMapTool processMapTool,
        ProcessMapCreationTool processMapCreationTool,
        KnowledgeBaseTool knowledgeBaseTool,
        DocumentationTool documentationTool,
        DirectiveTool directiveTool,
        MonitorTool monitorTool,
        OperatorTools operatorTools,
        DiscoveryTools discoveryTools,
        SignalRTransparencyChatClient signalRTransparency,
        IOptions<AgentSettings> agentSettings,
        ILoggerFactory loggerFactory)
    {
        _processMapTool = processMapTool;
        _processMapCreationTool = processMapCreationTool;
        _knowledgeBaseTool = knowledgeBaseTool;
        _documentationTool = documentationTool;
        _directiveTool = directiveTool;
        _monitorTool = monitorTool;
        _operatorTools = operatorTools;
        _discoveryTools = discoveryTools;
        _signalRTransparency = signalRTransparency;
        _loggerFactory = loggerFactory;
        // The settings are read once, so name and instructions stay the same for every agent this
        // factory builds.
        _settings = agentSettings.Value.UniversalAgent;

        // The Automation category and the Mid minimum tier set this agent apart from the
        // Local-tier advisory factories.
        Manifest = new MafAgentManifest
        {
            Title = "Универсальный ассистент WelveLia",
            Description = "Полный набор инструментов: карты, KB, документация, директивы, мониторинг.",
            Category = MafAgentCategory.Automation,
            MinModelTier = MafModelTier.Mid,
            Triggers = ["сделай", "создай", "найди", "проверь"],
            EntryPoints = ["ChatMessage"]
        };
    }

    public string AgentId => "universal";

    public MafAgentManifest Manifest { get; }

    public AIAgent Build(Guid businessProcessId, Guid actorUserId, Guid runId)
    {
        // This must come before the agent runs, because assigning RunId zeroes the iteration and
        // cumulative token counters that the decorator reports.
        _signalRTransparency.RunId = runId;

        // Tools are appended in a fixed order: map, map creation, knowledge base, documentation,
        // directive, monitor, operator and discovery. Nothing here removes a function that two
        // classes expose under the same name, so both entries would stay in the list.
        var tools = new List<AITool>();
        tools.AddRange(_processMapTool.AsAITools());
        tools.AddRange(_processMapCreationTool.AsAITools());
        tools.AddRange(_knowledgeBaseTool.AsAITools());
        tools.AddRange(_documentationTool.AsAITools());
        tools.AddRange(_directiveTool.AsAITools());
        tools.AddRange(_monitorTool.AsAITools());
        tools.AddRange(_operatorTools.AsAITools());
        tools.AddRange(_discoveryTools.AsAITools());

        var options = new ChatClientAgentOptions
        {
            Id = AgentId,
            Name = _settings.Name,
            Description = Manifest.Description,
            ChatOptions = new ChatOptions
            {
                Instructions = _settings.Instructions,
                Tools = tools
            }
        };

        // Every model call made by this agent goes through the decorator, which emits an iteration
        // event with token totals and one event per function call in the response.
        return new ChatClientAgent(_signalRTransparency, options, _loggerFactory);
    }
}
