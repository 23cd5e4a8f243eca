namespace WelveLia.TaskMining.Read.Prompts;

/// <param name="Key">Стабильный идентификатор (например, name_clusters).</param>
/// <param name="DisplayName">Человекочитаемое имя для вкладки.</param>
/// <param name="DefaultText">Шаблон из кода (встроенный).</param>
/// <param name="EffectiveText">Текст, который реально использует LLM сейчас.</param>
/// <param name="IsOverridden">true — в БД есть override.</param>
public record PromptDto(
    string Key,
    string DisplayName,
    string DefaultText,
    string EffectiveText,
    bool IsOverridden
);
