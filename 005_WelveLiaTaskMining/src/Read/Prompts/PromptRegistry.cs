using WelveLia.TaskMining.Engine.Naming;

namespace WelveLia.TaskMining.Read.Prompts;

/// <param name="Key">Стабильный идентификатор промпта. Менять нельзя: по нему идёт поиск в БД.</param>
/// <param name="DisplayName">Подпись вкладки.</param>
/// <param name="RequiredPlaceholders">Плейсхолдеры, которые обязаны попасть в шаблон.</param>
/// <param name="AllowedPlaceholders">Все допустимые плейсхолдеры; остальные — ошибка.</param>
/// <param name="DefaultResourceName">Имя встроенного ресурса с шаблоном по умолчанию.</param>
/// <param name="DefaultText">Встроенный шаблон по умолчанию.</param>
public sealed record PromptDefinition(
    string Key,
    string DisplayName,
    IReadOnlyList<string> RequiredPlaceholders,
    IReadOnlyList<string> AllowedPlaceholders,
    string DefaultResourceName,
    string DefaultText
);

/// <summary>
/// Built-in prompt definitions; only these keys are accepted on save and applied from the database.
/// </summary>
public static class PromptRegistry
{
    /// <summary>
    /// Order here sets the order of GetAllAsync results. Keys must stay unique, because TryGet
    /// returns the first match.
    /// </summary>
    public static IReadOnlyList<PromptDefinition> All { get; } = new[]
    {
        new PromptDefinition(
            "name_clusters",
            "Кластеры",
            new[] { "clusters" },
            new[] { "clusters", "system", "taken" },
            "name_clusters_v6.txt",
            NamingPrompts.ClustersDefault),
        new PromptDefinition(
            "name_patterns_draft",
            "Операции",
            new[] { "operations" },
            new[] { "operations", "taken" },
            "name_patterns_v3.txt",
            NamingPrompts.OperationsDefault),
        new PromptDefinition(
            "name_episode_processes",
            "Процессы",
            new[] { "processes" },
            new[] { "processes", "taken" },
            "name_episode_processes_v2.txt",
            NamingPrompts.ProcessesDefault),
    };

    /// <summary>
    /// Exact, case-sensitive key match; unknown keys give false and a null definition.
    /// </summary>
    public static bool TryGet(string key, out PromptDefinition definition)
    {
        definition = All.FirstOrDefault(prompt => prompt.Key == key);
        return definition is not null;
    }
}
