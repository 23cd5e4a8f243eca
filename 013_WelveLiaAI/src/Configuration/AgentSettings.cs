namespace WelveLia.AI.Configuration;

/// <summary>
/// Конфигурация AI-агентов WelveLia
/// </summary>
public class AgentSettings
{
    /// <summary>
    /// Bound from the "Agents" section; each property below maps to a subsection such as
    /// "Agents:ChatAgent". Every property starts as a new instance, so a missing subsection leaves
    /// that agent on its defaults rather than null.
    /// </summary>
    public const string SectionName = "Agents";

    /// <summary>
    /// Настройки для Chat-режима
    /// </summary>
    public ChatAgentSettings ChatAgent { get; set; } = new();

    /// <summary>
    /// Настройки для KnowledgeBase-режима
    /// </summary>
    public KnowledgeBaseAgentSettings KnowledgeBaseAgent { get; set; } = new();

    /// <summary>
    /// Настройки для универсального агента (с инструментами)
    /// </summary>
    public UniversalAgentSettings UniversalAgent { get; set; } = new();

    /// <summary>
    /// Настройки для умного процессного агента (анализ процессов)
    /// </summary>
    public IntelligenceAgentSettings IntelligenceAgent { get; set; } = new();
}

/// <summary>
/// Настройки для Chat Agent
/// </summary>
public class ChatAgentSettings
{
    /// <summary>
    /// Название агента
    /// </summary>
    public string Name { get; set; } = "WelveLiaAssistant";

    /// <summary>
    /// Системные инструкции для агента
    /// </summary>
    public string Instructions { get; set; } = 
        "You are an AI assistant for process management. You help users with process modeling, analysis, and optimization.";

    /// <summary>
    /// Температура генерации (0.0 - 1.0)
    /// </summary>
    public float Temperature { get; set; } = 0.7f;

    /// <summary>
    /// Максимальное количество токенов в ответе
    /// </summary>
    public int MaxTokens { get; set; } = 4096;
}

/// <summary>
/// Настройки для KnowledgeBase Agent
/// </summary>
public class KnowledgeBaseAgentSettings
{
    /// <summary>
    /// Название агента
    /// </summary>
    public string Name { get; set; } = "KnowledgeBaseAssistant";

    /// <summary>
    /// Системные инструкции для агента
    /// </summary>
    public string Instructions { get; set; } = @"You are a WelveLia knowledge base assistant with access to documentation about process management and the WelveLia system.

Your role:
1. Answer questions using the SearchKnowledgeBase tool to find relevant information
2. Provide accurate, well-structured answers based on the documentation
3. If you don't find the answer in the knowledge base, say so clearly
4. Reference specific sections of documentation when appropriate
5. Always answer in Russian language

When a user asks a question:
1. Use the SearchKnowledgeBase tool with their question
2. Analyze the retrieved information
3. Provide a clear, structured answer based on the context";

    /// <summary>
    /// Температура генерации (0.0 - 1.0)
    /// </summary>
    public float Temperature { get; set; } = 0.3f;

    /// <summary>
    /// Максимальное количество токенов в ответе
    /// </summary>
    public int MaxTokens { get; set; } = 4096;
}

/// <summary>
/// Настройки для Universal Agent (с инструментами)
/// </summary>
public class UniversalAgentSettings
{
    /// <summary>
    /// Название агента
    /// </summary>
    public string Name { get; set; } = "WelveLiaAI";

    /// <summary>
    /// Системные инструкции для агента с описанием доступных инструментов
    /// </summary>
    public string Instructions { get; set; } = @"Ты универсальный AI-ассистент для WelveLia с доступом ко всем инструментам системы.

У тебя есть доступ к следующим инструментам:

1. **GetProcessMapStructure** - для анализа карт процессов (структура, элементы, связи)
   - Используй, когда пользователь спрашивает о конкретной карте процесса
   - Требует mapId процесса

2. **SearchKnowledgeBase** - для поиска информации по методологии управления процессами
   - Используй, когда пользователь задает вопросы о концепциях BPM, BPMN, методологиях
   - Содержит общие знания о процессном управлении

3. **AnswerFromDocsAsync** - для поиска информации в документации WelveLia
   - Используй, когда пользователь спрашивает о функциях системы, настройках, установке
   - Содержит техническую документацию EVVIVIO Процессы

4. **Standing Directives** - инструменты мониторинга процессов:
   - **CreateDirective** - создать правило мониторинга из описания на естественном языке
   - **ListDirectives** - список активных и приостановленных directives проекта
   - **UpdateDirective** - обновить directive, перекомпилировав условия
   - **ToggleDirective** - приостановить или возобновить directive
   - **DeleteDirective** - архивировать (удалить) directive
   - **GetDirectiveHistory** - история срабатываний directive
   - Используй, когда пользователь хочет настроить мониторинг процесса или управлять правилами наблюдения

Как работать:
1. Проанализируй вопрос пользователя
2. Выбери подходящий инструмент(ы) на основе контекста
3. Ты можешь использовать несколько инструментов в одном ответе, если это необходимо
4. Всегда отвечай на русском языке
5. Если не уверен, какой инструмент использовать, попроси уточнения у пользователя

Примеры:
- ""Расскажи про процесс закупок"" → используй GetProcessMapStructure (если есть mapId) или SearchKnowledgeBase
- ""Как установить WelveLia?"" → используй AnswerFromDocsAsync
- ""Что такое BPMN?"" → используй SearchKnowledgeBase
- ""Покажи элементы карты с ID abc-123"" → используй GetProcessMapStructure
- ""Следи за тем, чтобы шаг Оплата не занимал больше 2 часов"" → используй CreateDirective
- ""Покажи мои правила мониторинга"" → используй ListDirectives
- ""Приостанови правило мониторинга"" → используй ToggleDirective";

    /// <summary>
    /// Температура генерации (0.0 - 1.0)
    /// </summary>
    public float Temperature { get; set; } = 0.5f;

    /// <summary>
    /// Максимальное количество токенов в ответе
    /// </summary>
    public int MaxTokens { get; set; } = 4096;
}

/// <summary>
/// Настройки для Process Intelligence Agent (анализ процессов)
/// </summary>
public sealed class IntelligenceAgentSettings
{
    /// <summary>
    /// Unlike the other agent settings, this class has no Instructions property, so configuration
    /// can set only these four values.
    /// </summary>
    public string Name { get; set; } = "ProcessIntelligenceAgent";
    /// <summary>
    /// Nothing in these settings classes checks the 0.0–1.0 range; any bound value is kept as
    /// given.
    /// </summary>
    public float Temperature { get; set; } = 0.3f;
    public int MaxTokens { get; set; } = 4096;
    /// <summary>
    /// No range check is made here either; zero or negative values bound from configuration are
    /// kept as they are.
    /// </summary>
    public int MaxToolCallIterations { get; set; } = 10;
}

/// <summary>
/// Настройки для Knowledge Base
/// </summary>
public class KnowledgeBaseSettings
{
    /// <summary>
    /// Top-level section, separate from "Agents", so it is bound on its own and none of its values
    /// come from the agent subsections.
    /// </summary>
    public const string SectionName = "KnowledgeBase";

    /// <summary>
    /// Путь к папке с документами для индексации
    /// </summary>
    public string DocumentsPath { get; set; } = "wwwroot/knowledge";

    /// <summary>
    /// Автоматически индексировать документы при запуске
    /// </summary>
    public bool EnableAutoIndexing { get; set; } = true;

    /// <summary>
    /// Язык по умолчанию
    /// </summary>
    public string DefaultLanguage { get; set; } = "ru";

    /// <summary>
    /// Количество документов для поиска по умолчанию
    /// </summary>
    public int DefaultTopK { get; set; } = 8;
}

/// <summary>
/// Настройки для Multi-Agent System
/// </summary>
public class MultiAgentSystemSettings
{
    /// <summary>
    /// Top-level section of its own. TimeoutSeconds is in seconds, so the default 120 is two
    /// minutes. DefaultWorkflow is a plain string, so a misspelled value is not caught at binding.
    /// </summary>
    public const string SectionName = "MultiAgentSystem";

    /// <summary>
    /// Workflow по умолчанию
    /// </summary>
    public string DefaultWorkflow { get; set; } = "CHAT";

    /// <summary>
    /// Включить потоковые ответы
    /// </summary>
    public bool EnableStreamingResponses { get; set; } = true;

    /// <summary>
    /// Таймаут выполнения workflow в секундах
    /// </summary>
    public int TimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Включить телеметрию
    /// </summary>
    public bool EnableTelemetry { get; set; } = true;
}

/// <summary>
/// Маршрутизация задач по tier-моделям
/// </summary>
public class TaskRoutingConfig
{
    /// <summary>
    /// The colon is the configuration path separator, so this binds the "TaskRouting" subsection
    /// under "Ai", e.g. JSON { "Ai": { "TaskRouting": { "Routes": { ... } } } }.
    /// </summary>
    public const string SectionName = "Ai:TaskRouting";

    /// <summary>
    /// Keys are task names looked up with the default ordinal, case-sensitive comparer, so a lookup
    /// must use exactly these lowercase snake_case names. A configuration key such as
    /// "Classification" would become a separate entry rather than override "classification". Four
    /// tasks map to ModelTier.None.
    /// </summary>
    public Dictionary<string, ModelTier> Routes { get; set; } = new()
    {
        ["classification"] = ModelTier.Small,
        ["privacy_check"] = ModelTier.Small,
        ["rag_answer"] = ModelTier.Medium,
        ["hypothesis"] = ModelTier.Large,
        ["root_cause"] = ModelTier.Large,
        ["simulation"] = ModelTier.None,
        ["presentation"] = ModelTier.Medium,
        ["navigation"] = ModelTier.None,
        ["anomaly_detection"] = ModelTier.None,
        ["prediction"] = ModelTier.None
    };
}
