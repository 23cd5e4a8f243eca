using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// MAF agent that reads a business process's state and recommends its observability mode, and
/// switches it on the actor's behalf when asked.
/// </summary>
public sealed class MafObservabilityAdvisorFactory(
    MafObservabilityTools tools,
    PklContextProvider pklContext,
    SignalRTransparencyChatClient signalRTransparency,
    ILoggerFactory loggerFactory) : IMafAgentFactory
{
    public string AgentId => "observability-advisor-maf";

    public MafAgentManifest Manifest { get; } = new()
    {
        Title = "Подобрать режим наблюдения",
        Description = "Оценивает активность и сигналы бизнес-процесса и рекомендует режим наблюдения (Off / Reactive / Active) с обоснованием.",
        Category = MafAgentCategory.Advisory,
        MinModelTier = MafModelTier.Mid,
        Triggers = ["режим наблюдения", "observability", "как часто обновлять", "мониторинг процесса"],
        EntryPoints = ["ChatMessage", "BusinessProcessCard", "Autonomous"]
    };

    public AIAgent Build(Guid businessProcessId, Guid actorUserId, Guid runId)
    {
        tools.BusinessProcessId = businessProcessId;
        tools.ActorUserId = actorUserId;
        signalRTransparency.RunId = runId;
        pklContext.BusinessProcessId = businessProcessId;

        return new ChatClientAgent(signalRTransparency, new ChatClientAgentOptions
        {
            Id = AgentId,
            Name = "Observability Advisor (MAF)",
            Description = Manifest.Description,
            ChatOptions = new ChatOptions
            {
                Instructions = Instructions,
                Tools = tools.AsAITools().ToList(),
                MaxOutputTokens = 1500
            },
            AIContextProviders = [pklContext]
        }, loggerFactory);
    }

    private const string Instructions = """
Ты — советник по режиму наблюдения бизнес-процесса. Сначала вызови `GetBusinessProcessOverview`
и опиши текущий режим и сигналы с цифрами. Затем дай одну рекомендацию: Off, Reactive или Active,
с кратким обоснованием. `SetObservability` вызывай только если пользователь явно просит сменить режим.
Ответ — законченный короткий отчёт на русском, без вступлений и встречных вопросов.
""";
}
