/*
 * Builds the general chat agent. Each Build call points the transparency decorator at the current
 * run. It then wraps that decorator in a ChatClientAgent whose name and instructions come from the
 * ChatAgent settings and whose tools are the process map tool's functions. The manifest and
 * settings are captured once in the constructor and reused by every Build.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Configuration;
using WelveLia.AI.Tools;

namespace WelveLia.AI.Services.Intelligence.Maf.Factories;

/// <summary>
/// Фабрика chat-агента на Microsoft Agent Framework.
///
/// <para><b>Что делает:</b> общий диалог с пользователем по WelveLia — без
/// многошагового оркестра, с безопасными инструментами карты процесса
/// (`ProcessMapTool` без unsafe-операций).</para>
///
/// <para><b>businessProcessId</b> и <b>actorUserId</b> не используются при
/// сборке агента; параметры сохранены ради общего контракта `IMafAgentFactory`.</para>
/// </summary>
public sealed class MafChatFactory : IMafAgentFactory
{
    private readonly ProcessMapTool _processMapTool;
    /// <summary>
    /// Every agent built by this factory sends its model calls through this one decorator instance,
    /// so its iteration and token events belong to whichever run last set RunId.
    /// </summary>
    private readonly SignalRTransparencyChatClient _signalRTransparency;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ChatAgentSettings _settings;

    public MafChatFactory(
        IChatClient chatClient,
        ProcessMapTool processMapTool,
        SignalRTransparencyChatClient signalRTransparency,
        IOptions<AgentSettings> agentSettings,
        ILoggerFactory loggerFactory)
    {
        _processMapTool = processMapTool;
        _signalRTransparency = signalRTransparency;
        _loggerFactory = loggerFactory;
        // The settings are read once here, and each later Build reuses this snapshot for the
        // agent's name and instructions.
        _settings = agentSettings.Value.ChatAgent;

        Manifest = new MafAgentManifest
        {
            Title = "Базовый чат-ассистент",
            Description = "Общий диалог с пользователем по процессам WelveLia.",
            Category = MafAgentCategory.Advisory,
            MinModelTier = MafModelTier.Local,
            Triggers = ["хочу спросить", "помоги мне", "что такое", "объясни"],
            EntryPoints = ["ChatMessage", "BusinessProcessCard"]
        };
    }

    public string AgentId => "chat";

    public MafAgentManifest Manifest { get; }

    public AIAgent Build(Guid businessProcessId, Guid actorUserId, Guid runId)
    {
        // Assigning RunId also zeroes the decorator's iteration and token counters, so it has to
        // happen before the agent runs. An empty Guid here would leave the decorator emitting
        // nothing.
        _signalRTransparency.RunId = runId;

        var options = new ChatClientAgentOptions
        {
            Id = this.AgentId,
            Name = _settings.Name,
            Description = this.Manifest.Description,
            ChatOptions = new ChatOptions
            {
                Instructions = _settings.Instructions,
                Tools = [.. _processMapTool.AsAITools()]
            }
        };

        // Passing the decorator instead of a raw client makes every model response emit SignalR
        // iteration and tool-call events for this run.
        return new ChatClientAgent(_signalRTransparency, options, _loggerFactory);
    }
}
