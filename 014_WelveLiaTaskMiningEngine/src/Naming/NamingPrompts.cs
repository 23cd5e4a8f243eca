namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>The built-in prompts of the naming stages, rendered by <see cref="PromptFormatting"/>, and the override lookup.</summary>
public static class NamingPrompts
{
    /// <summary>The stage's override when it has a non-empty one, else the built-in prompt.</summary>
    public static string Resolve(IReadOnlyDictionary<string, string> overrides, string stage, string builtIn) =>
        overrides.TryGetValue(stage, out var body) && !string.IsNullOrWhiteSpace(body) ? body : builtIn;

    private const string Rules =
        "Название — 2–6 слов по-русски, конкретное действие и его объект; без слов «работа с», «различные», «прочее».\n" +
        "Не повторяй уже занятые названия:\n{taken}\n";

    public const string ClustersDefault =
        "Ниже — группы однотипных действий пользователя в системе «{system}». Назови каждую группу.\n" + Rules +
        "Ответь только JSON: {{\"names\": {{\"<номер кластера>\": \"<название>\"}}}}\n\n{clusters}";

    public const string OperationsDefault =
        "Ниже — операции: повторяющиеся цепочки шагов. Назови каждую операцию по её шагам.\n" + Rules +
        "Ответь только JSON: {{\"names\": {{\"<номер операции>\": \"<название>\"}}}}\n\n{operations}";

    public const string ProcessesDefault =
        "Ниже — процессы: устойчивые последовательности операций. Назови каждый процесс одним коротким предложением " +
        "«кто что делает с чем».\n" + Rules +
        "Ответь только JSON: {{\"names\": {{\"<номер процесса>\": \"<название>\"}}}}\n\n{processes}";

    public const string ThemesDefault =
        "Ниже — темы: группы связанных процессов. Назови каждую тему по её процессам и операциям.\n" + Rules +
        "Ответь только JSON: {{\"names\": {{\"<номер темы>\": \"<название>\"}}}}\n\n{themes}";

    public const string SystemsDefault =
        "Ниже — программы по техническому имени и заголовкам их окон. Дай каждой короткое понятное название " +
        "(до 28 знаков).\nОтветь только JSON: {{\"systems\": {{\"<номер>\": \"<название>\"}}}}\n\n{systems}";
}
