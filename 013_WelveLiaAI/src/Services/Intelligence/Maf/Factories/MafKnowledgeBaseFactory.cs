/*
 * Builds the knowledge-base agent that answers from documentation. Each Build binds the run to the
 * transparency decorator and returns a ChatClientAgent set up from the KnowledgeBaseAgent
 * settings, with the knowledge base tool's functions attached. Its manifest offers only the
 * ChatMessage entry point.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Configuration;
using WelveLia.AI.Tools;

namespace WelveLia.AI.Services.Intelligence.Maf.Factories;

/// <summary>
/// Фабрика талант-агента «База Знаний» на MAF.
///
/// <para><b>Что делает:</b> RAG-поиск ответов по документации, статьям и
/// инструкциям через инструменты `KnowledgeBaseTool`.</para>
/// </summary>
public sealed class MafKnowledgeBaseFactory : IMafAgentFactory
{
    private readonly KnowledgeBaseTool _knowledgeBaseTool;
    private readonly SignalRTransparencyChatClient _signalRTransparency;
    private readonly ILoggerFactory _loggerFactory;
    private readonly KnowledgeBaseAgentSettings _settings;

    public MafKnowledgeBaseFactory(
        IChatClient chatClient,
        KnowledgeBaseTool knowledgeBaseTool,
        SignalRTransparencyChatClient signalRTransparency,
        IOptions<AgentSettings> agentSettings,
        ILoggerFactory loggerFactory)
    {
        _knowledgeBaseTool = knowledgeBaseTool;
        _signalRTransparency = signalRTransparency;
        _loggerFactory = loggerFactory;
        // This snapshot of the settings supplies the agent name and instructions on every Build.
        _settings = agentSettings.Value.KnowledgeBaseAgent;

        Manifest = new MafAgentManifest
        {
            Title = "Поиск по базе знаний",
            Description = "RAG-поиск ответов по документации, статьям и инструкциям WelveLia.",
            Category = MafAgentCategory.Advisory,
            MinModelTier = MafModelTier.Local,
            Triggers = ["как сделать", "где найти", "что такое", "поиск документации"],
            EntryPoints = ["ChatMessage"]
        };
    }

    /// <summary>
    /// This value serves as the factory's key and is also used as the built agent's Id.
    /// </summary>
    public string AgentId => "knowledge-base";

    public MafAgentManifest Manifest { get; }

    public AIAgent Build(Guid businessProcessId, Guid actorUserId, Guid runId)
    {
        // Setting RunId resets the decorator's counters, so the first response of this run is
        // reported as iteration 1.
        _signalRTransparency.RunId = runId;

        var options = new ChatClientAgentOptions
        {
            Id = AgentId,
            Name = _settings.Name,
            Description = Manifest.Description,
            ChatOptions = new ChatOptions
            {
                Instructions = _settings.Instructions,
                Tools = [.. _knowledgeBaseTool.AsAITools()]
            }
        };

        // The agent talks to the model only through the decorator, which forwards each call to its
        // inner client and then broadcasts usage and tool calls.
        return new ChatClientAgent(_signalRTransparency, options, _loggerFactory);
    }
}
