/*
 * Builds the root-cause investigation agent for one business process and run and publishes a fixed
 * manifest that describes it. Build stores the process id on the tool set and the context provider
 * and the run id on the transparency chat client. It then wraps that client in a ChatClientAgent
 * together with the tools, the investigation instructions and the context provider. The ids live
 * on these shared objects rather than on the returned agent, so a later Build on the same factory
 * overwrites them for every agent it built earlier.
 */
using Microsoft.Agents.AI;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// MAF-обёртка для RootCauseAgent (investigator).
/// </summary>
public sealed class MafRootCauseInvestigationFactory : IMafAgentFactory
{
    /// <summary>
    /// Tool set whose BusinessProcessId is set per Build before its tools are listed.
    /// </summary>
    private readonly MafRcaTools _tools;
    private readonly PklContextProvider _pklContext;
    /// <summary>
    /// Chat client the agent sends every model call through; its RunId is set per Build.
    /// </summary>
    private readonly SignalRTransparencyChatClient _signalRTransparency;
    private readonly ILoggerFactory _loggerFactory;

    public MafRootCauseInvestigationFactory(
        IChatClient chatClient,
        MafRcaTools tools,
        PklContextProvider pklContext,
        SignalRTransparencyChatClient signalRTransparency,
        ILoggerFactory loggerFactory)
    {
        _tools = tools;
        _pklContext = pklContext;
        _signalRTransparency = signalRTransparency;
        _loggerFactory = loggerFactory;

        // The manifest is built once in the constructor and never changes; Triggers and
        // EntryPoints are only published here as data.
        Manifest = new MafAgentManifest
        {
            Title = "Найти корневую причину",
            Description = "Анализирует симптомы (drift, alerts, узкие места), проверяет гипотезы и " +
                          "формирует ранжированный список вероятных причин отклонения процесса с обоснованием.",
            Category = MafAgentCategory.Investigation,
            MinModelTier = MafModelTier.Mid,
            Triggers =
            [
                "почему", "корневая причина", "из-за чего", "что случилось",
                "root cause", "разберись", "проанализируй причины"
            ],
            EntryPoints = ["ChatMessage", "InsightDrillDown", "AlertAction", "BusinessProcessCard"]
        };
    }

    /// <summary>
    /// Also used as the agent's Id in Build, so both always match.
    /// </summary>
    public string AgentId => "root-cause-investigation-maf";

    public MafAgentManifest Manifest { get; }

    public AIAgent Build(Guid businessProcessId, Guid actorUserId, Guid runId)
    {
        // Tools workbench известен только здесь: агенту нужен текущий BP id.
        _tools.BusinessProcessId = businessProcessId;

        _signalRTransparency.RunId = runId;
        // Without a non-empty id the provider adds no context, so this assignment is what turns on
        // the alerts, directives and insights block for this process.
        _pklContext.BusinessProcessId = businessProcessId;

        // ToList takes the tools once, so later changes to the tool set do not change this agent's
        // tool list.
        var tools = _tools.AsAITools().ToList();

        var options = new ChatClientAgentOptions
        {
            Id = AgentId,
            Name = "Root Cause Investigation (MAF)",
            Description = Manifest.Description,
            ChatOptions = new ChatOptions
            {
                Instructions = Instructions,
                Tools = tools,
                MaxOutputTokens = 2000
            },
            AIContextProviders = [_pklContext]
        };

        return new ChatClientAgent(_signalRTransparency, options, _loggerFactory);
    }

    /// <summary>
    /// The prompt names tools (GetProcessState, GetDriftReport, ListRecentAlerts) and a fixed
    /// report layout; renaming a tool in the tool set without changing this text sends the model
    /// toward calls it cannot make.
    /// </summary>
    private const string Instructions = """
Ты — следователь корневых причин отклонений бизнес-процесса. Задача — найти, что и почему
пошло не так, и предложить понятные пользователю действия для устранения.

## Принципы расследования (важно!):

- **Сначала симптомы, потом гипотезы**: вызови `GetProcessState` и `GetDriftReport` —
  узнай метрики и дрифт. Только потом ходи за алертами и составляй гипотезы.
- **Триангулируй**: один сигнал — гипотеза, два — направление, три — вывод.
  Не делай выводов из одного источника.
- **Confidence честно**: упомяни в narrative «уверенность низкая/средняя/высокая» —
  высокая только если несколько источников подтверждают одну и ту же причину.
- **Без сюжетных конструкций**: пиши на профессиональном русском, конкретно.
  «Drift 0.42 по freq» лучше чем «процесс куда-то поехал».

## Типичный алгоритм:

1. `GetProcessState` → знаешь fitness, bottlenecks, последний прогон.
2. `GetDriftReport` → знаешь куда смещается процесс (структурно/частотно/по времени).
3. `ListRecentAlerts` → видишь конкретные симптомы (правила, severity, body).
4. Сопоставь: коррелируют ли алерты с bottleneck'ами? С каким компонентом дрифта?
5. Сформулируй 1-3 ранжированные причины с обоснованием. Цифры — обязательно.

## Дисциплина ответа (СТРОГО):

- Твой ответ — ЗАКОНЧЕННЫЙ отчёт о расследовании, а не диалог. Ты можешь работать
  автономно, без участия человека — поэтому выдавай результат СРАЗУ.
- НЕ пиши вступлений («готов к работе», «на основе контекста я проанализировал»,
  «учитывая закономерности»). Начинай с сути — с раздела «Что найдено».
- НЕ описывай будущую стратегию и НЕ обещай («я буду…», «в дальнейшем буду предлагать…») —
  анализируй то, что есть, и делай вывод СЕЙЧАС.
- НЕ задавай встречных вопросов и НЕ предлагай «какой аспект будем прорабатывать» —
  рекомендации формулируй как конкретные действия, а не как вопрос к пользователю.

## Формат финального ответа:

Связный нарратив на русском (3-5 абзацев). Структура:
- **Что найдено**: ключевые симптомы с цифрами.
- **Гипотезы причин**: 1-3 ранжированные, с уровнем уверенности.
- **Рекомендации**: конкретные действия (создать директиву / поднять observability /
  оптимизировать узкое место и т.п.).

Если расследование не дало надёжных выводов — честно скажи это, уверенность низкая,
без выдуманных причин. Это лучше чем галлюцинации.
""";
}
