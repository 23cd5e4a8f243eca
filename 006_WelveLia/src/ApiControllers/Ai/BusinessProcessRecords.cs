using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Ingestion;

namespace WelveLia.ApiControllers.Ai;

/// <summary>Cоздание бизнес-процесса «пустой» (без источников данных).</summary>
public sealed record BusinessProcessInput(
    string Name,
    string? Description,
    Guid? IntentMapId,
    int DefaultWindowDays,
    string MapVersionPolicy);

/// <summary>Cоздание из демо-сценария (4.1).</summary>
public sealed record CreateFromDemoInput(
    string DemoKey,
    string? Name,
    string? Description,
    Guid? IntentMapId,
    int? DefaultWindowDays,
    string? MapVersionPolicy);

/// <summary>Cоздание из preset-сценария (4.2 / 4.3 / 4.5).</summary>
public sealed record CreateFromScenarioInput(
    string ScenarioKey,
    string? Name,
    string? Description,
    int? DefaultWindowDays);

/// <summary>Краткая проекция демо-сценария для /api/ai/processes/demo-scenarios.</summary>
public sealed record DemoScenarioView(
    string Key,
    string? Direction,
    string? Title,
    string? Description,
    int JournalsCount,
    int EventsTotal,
    int ObjectTypesCount,
    IReadOnlyList<string>? SourceSystems,
    bool HasIntentMap,
    bool HasOrgStructure);

/// <summary>Ответ /api/ai/processes/create-from-* (процесс + статус загрузки журналов).</summary>
public sealed record BusinessProcessCreatedDto(
    BusinessProcess BusinessProcess,
    IngestionJobSnapshot? Job);

/// <summary>Отзыв пользователя об инсайте (POST …/insights/{insightId}/feedback).</summary>
public sealed record InsightFeedbackInput(WelveLia.AI.Models.CorporateMemoryLearning.FeedbackType Feedback, string? Comment);

/// <summary>Скрытие инсайта с причиной (POST …/insights/{insightId}/dismiss).</summary>
public sealed record InsightDismissInput(WelveLia.AI.Models.CorporateMemoryLearning.DismissReason Reason, string? Comment);
