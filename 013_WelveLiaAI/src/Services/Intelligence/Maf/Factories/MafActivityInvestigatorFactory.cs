using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence.Maf.Factories;

/// <summary>
/// Фабрика для лёгких sub-agents (investigators) в параллельном workflow.
///
/// <para>Investigator — короткоживущий агент для конкретной задачи (например,
/// «проанализируй activity X» или «проверь данные за период Y»). Создаётся
/// фабрикой параметризованно per-query:
/// <c>factory.Build(bpId, "Approve")</c> — агент
/// анализирует activity 'Approve'.</para>
///
/// <para>В MAF параллельном workflow (`AgentWorkflowBuilder.BuildConcurrent`)
/// собирается pipeline из main agent + N investigators — каждый в своём
/// потоке, все получают один и тот же input, все результаты конкатенируются.</para>
///
/// <para><b>Зачем отдельная фабрика а не Func&lt;Guid, string, AIAgent&gt;:</b>
/// фабрика инкапсулирует общие зависимости (chatClient, tools, loggerFactory)
/// и делает класс ясным + тестируемым.</para>
/// </summary>
public sealed class MafActivityInvestigatorFactory
{
    private readonly IChatClient _chatClient;
    private readonly MafRcaTools _tools;
    private readonly ILoggerFactory _loggerFactory;

    public MafActivityInvestigatorFactory(
        IChatClient chatClient,
        MafRcaTools tools,
        ILoggerFactory loggerFactory)
    {
        _chatClient = chatClient;
        _tools = tools;
        _loggerFactory = loggerFactory;
    }

    /// <summary>
    /// Создаёт investigator-agent для конкретной <paramref name="focus"/>'ы
    /// (имя активности или аспект анализа). Distinct AgentId для каждого
    /// focus, чтобы не путать в логах и HITL-вопросах.
    /// </summary>
    /// <param name="businessProcessId">ID BP для tools binding.</param>
    /// <param name="focus">Что investigator должен проанализировать (например: «activity 'Approve'»).</param>
    public AIAgent Build(Guid businessProcessId, string focus)
    {
        // BusinessProcessId is written on the injected MafRcaTools instance itself, so each Build
        // call overwrites the value for every holder of that same instance.
        _tools.BusinessProcessId = businessProcessId;
        var tools = _tools.AsAITools();

        // For example, focus "Due Date" gives id "activity-investigator-due-date". Only spaces are
        // replaced, so any other characters in focus pass into the id unchanged.
        var options = new ChatClientAgentOptions
        {
            Id = $"activity-investigator-{focus.Replace(" ", "-").ToLowerInvariant()}",
            Name = $"Activity Investigator: {focus}",
            Description = $"Параллельный sub-agent для глубокого анализа активности «{focus}»",
            ChatOptions = new ChatOptions
            {
                Instructions = Instructions + $"\n\n## Твой focus:\n«{focus}»",
                Tools = [.. tools],
                MaxOutputTokens = 800
            }
        };

        // Investigator calls go through the injected IChatClient, not through
        // SignalRTransparencyChatClient as the main and aggregator agents do.
        return new ChatClientAgent(_chatClient, options, _loggerFactory);
    }

    private const string Instructions = """
        Ты — узкоспециализированный исследователь **одной** активности процесса.
        Тебе передадут query с конкретным focus (например: «проанализируй activity
        'Approve' за последнюю неделю»).

        ## Алгоритм:

        1. Вызови `GetDriftReport` — посмотри как меняется процесс в целом.
        2. Вызови `ListRecentAlerts` — есть ли алерты про эту активность?
        3. Сформулируй короткий вывод (1-2 абзаца) **только** про эту активность:
           - Изменилась ли её частота / время?
           - Коррелирует ли с алертами?
           - Есть ли подозрительные паттерны?
        4. **Confidence явно**: «низкая / средняя / высокая».

        Будь кратким — твой ответ объединится с другими investigators. Не дублируй
        общий контекст процесса, только специфика твоей активности.
        """;
}
