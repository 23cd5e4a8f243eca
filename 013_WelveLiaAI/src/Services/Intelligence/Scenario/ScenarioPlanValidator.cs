/*
 * Checks a scenario plan against the activity names known from the data and rebuilds it in
 * canonical form, without touching the database. Validate first indexes the available names
 * case-insensitively. It then checks every insert block and its new steps, and then every
 * exclusion against the insert boundaries and the inserted step names. The first hard violation
 * returns Invalid with a message ready for the chat, while soft issues collect as warnings. The
 * resulting canonical plan holds all inserts followed by all excludes.
 */
namespace WelveLia.AI.Services.Intelligence.Scenario;

/// <summary>План прошёл валидацию и приведён к каноничному виду; Warnings — мягкие замечания.</summary>
public sealed record ScenarioPlanValidation(bool Ok, string? Error, IReadOnlyList<string> Warnings, ScenarioPlan Canonical)
{
    /// <summary>План отвергнут; Error объясняет причину для чата.</summary>
    public static ScenarioPlanValidation Invalid(string error) => new(false, error, [], null!);
}

/// <summary>
/// Валидирует и канонизирует план сценария детерминированным кодом — БЕЗ БД. Чистая функция от
/// плана и множества активностей. Активности матчятся без учёта регистра; каноничное написание
/// берётся из данных; пропуск → отказ с объяснением (модель получает его и просит пользователя уточнить).
/// </summary>
public static class ScenarioPlanValidator
{
    /// <summary>
    /// Activity spelling comes from the data: if both "Start" and "START" are supplied, the first
    /// one seen is the canonical form for either. Blank names are ignored, and a null collection
    /// acts as empty, so every insert is then rejected.
    /// </summary>
    public static ScenarioPlanValidation Validate(ScenarioPlan plan, IReadOnlyCollection<string> availableActivities)
    {
        // A null plan and a plan with null or empty Steps are rejected alike, thanks to the
        // null-conditional access.
        if (plan?.Steps is null || plan.Steps.Count == 0)
            return ScenarioPlanValidation.Invalid("План пуст — добавьте хотя бы одну операцию.");

        // Case-insensitive → каноничное написание из данных.
        var canonicalByLower = (availableActivities ?? [])
            .Where(activity => !string.IsNullOrWhiteSpace(activity))
            .GroupBy(activity => activity, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Only these two step types are read, so a step of any other ScenarioStep type never
        // reaches the canonical plan.
        var inserts = plan.Steps.OfType<InsertSequenceStep>().ToList();
        var excludes = plan.Steps.OfType<ExcludeActivityStep>().ToList();
        var warnings = new List<string>();

        // --- вставки ---
        var insertTransitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var insertedNames = new List<string>();
        var normalizedInserts = new List<InsertSequenceStep>(inserts.Count);

        foreach (var insert in inserts)
        {
            // Canonical swaps the user's spelling for the data's spelling, so "запуск" becomes
            // "Запуск" when the data holds "Запуск".
            var from = Canonical(insert.FromActivity, canonicalByLower);
            var to = Canonical(insert.ToActivity, canonicalByLower);
            if (from is null || to is null)
                return ScenarioPlanValidation.Invalid(
                    $"Активности перехода «{insert.FromActivity}» → «{insert.ToActivity}» нет в данных.");
            // The comparison runs after canonicalization, so two spellings of one activity also
            // count as the same endpoint.
            if (string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
                return ScenarioPlanValidation.Invalid($"From и To совпадают ({from}).");
            // The key is ordered, so A→B and B→A are separate transitions. The set ignores case,
            // although both names are already canonical here.
            if (!insertTransitions.Add(from + "→" + to))
                return ScenarioPlanValidation.Invalid(
                    $"Две вставки на один переход «{from}» → «{to}» — объедините в один блок.");
            // This runs after the boundary checks, so the message already shows canonical names.
            if (insert.NewSteps is null || insert.NewSteps.Count == 0)
                return ScenarioPlanValidation.Invalid($"Блок вставки «{from}» → «{to}» пуст — добавьте шаг.");

            var normalizedSteps = new List<NewStep>(insert.NewSteps.Count);
            foreach (var step in insert.NewSteps)
            {
                if (string.IsNullOrWhiteSpace(step.Name))
                    return ScenarioPlanValidation.Invalid("У вставляемого шага пустое имя.");
                // The three duration checks run in order. Min 0, mode 0, max 2 passes the ordering
                // check but fails the positive-mode check. Min 0, mode 1, max 3 passes all three,
                // and mode > 0 also forces max > 0.
                if (step.DurationMinHours < 0)
                    return ScenarioPlanValidation.Invalid($"Длительность шага «{step.Name}» не может быть отрицательной.");
                if (!(step.DurationMinHours <= step.DurationModeHours && step.DurationModeHours <= step.DurationMaxHours))
                    return ScenarioPlanValidation.Invalid($"Длительность шага «{step.Name}»: нужно min ≤ mode ≤ max.");
                if (step.DurationModeHours <= 0)
                    return ScenarioPlanValidation.Invalid($"Длительность шага «{step.Name}» должна быть положительной.");

                string? canonicalLoop = null;
                // A null CatchRate skips loop validation entirely. A rate of exactly 0 needs no
                // loop, and canonicalLoop stays null, so any loop the user supplied is dropped
                // from the step.
                if (step.CatchRate is { } catchRate)
                {
                    if (catchRate < 0 || catchRate > 1)
                        return ScenarioPlanValidation.Invalid($"catch-rate шага «{step.Name}» вне диапазона 0..1.");
                    if (catchRate > 0)
                    {
                        if (string.IsNullOrWhiteSpace(step.ReworkLoopActivity))
                            return ScenarioPlanValidation.Invalid(
                                $"Для catch-rate > 0 шага «{step.Name}» укажите петлю доработки.");
                        canonicalLoop = Canonical(step.ReworkLoopActivity, canonicalByLower);
                        if (canonicalLoop is null)
                            return ScenarioPlanValidation.Invalid(
                                $"Петля доработки «{step.ReworkLoopActivity}» отсутствует в данных.");
                        // Stops the rework loop from reusing the transition's own endpoints.
                        if (string.Equals(canonicalLoop, from, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(canonicalLoop, to, StringComparison.OrdinalIgnoreCase))
                            return ScenarioPlanValidation.Invalid(
                                $"Петля доработки шага «{step.Name}» не может совпадать с From/To.");
                    }
                }

                // Names are kept as given: they are not canonicalized and not checked against the
                // data.
                insertedNames.Add(step.Name);
                // The record copy replaces only the loop with its canonical name, or null when no
                // loop applies.
                normalizedSteps.Add(step with { ReworkLoopActivity = canonicalLoop });
            }

            normalizedInserts.Add(insert with { FromActivity = from, ToActivity = to, NewSteps = normalizedSteps });
        }

        // Дубликаты имён вставляемых шагов.
        var duplicatedName = insertedNames.GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        // The duplicate check spans every block and runs only once all inserts have passed, so
        // "Check" and "CHECK" in different blocks are rejected together.
        if (duplicatedName is not null)
            return ScenarioPlanValidation.Invalid($"Имя вставляемого шага «{duplicatedName.Key}» повторяется в плане.");

        // --- исключения ---
        var boundaryActivities = normalizedInserts
            .SelectMany(insert => new[] { insert.FromActivity, insert.ToActivity })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var insertedSet = insertedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);

        var normalizedExcludes = new List<ExcludeActivityStep>(excludes.Count);
        foreach (var exclude in excludes)
        {
            if (string.IsNullOrWhiteSpace(exclude.Activity))
                return ScenarioPlanValidation.Invalid("Пустая активность исключения.");
            // The raw exclude name is tested, but both sets ignore case, so any spelling of an
            // insert endpoint or inserted step is caught.
            if (boundaryActivities.Contains(exclude.Activity))
                return ScenarioPlanValidation.Invalid(
                    $"Нельзя исключить «{exclude.Activity}» — это From/To вставки (разорвёт переход).");
            if (insertedSet.Contains(exclude.Activity))
                return ScenarioPlanValidation.Invalid(
                    $"«{exclude.Activity}» одновременно вставляется и исключается.");

            // An unknown activity is not an error here: it produces a warning and keeps the user's
            // spelling.
            var canonical = Canonical(exclude.Activity, canonicalByLower);
            if (canonical is null)
                warnings.Add($"Активность «{exclude.Activity}» не найдена в данных — исключение ни на что не повлияет.");
            normalizedExcludes.Add(new ExcludeActivityStep(canonical ?? exclude.Activity));
        }

        // The warning is added only when both kinds of step are present.
        if (normalizedExcludes.Count > 0 && normalizedInserts.Count > 0)
            warnings.Add("Исключения применяются до вставок: точки вставки From→To считаются на трассах уже без исключённых шагов.");

        // The plan's original interleaving of steps is lost; inserts always come first.
        var canonicalPlan = new ScenarioPlan([.. normalizedInserts, .. normalizedExcludes]);
        return new ScenarioPlanValidation(true, null, warnings, canonicalPlan);
    }

    /// <summary>
    /// Returns null for a null name or an unknown one; the lookup uses the dictionary's
    /// case-insensitive comparer.
    /// </summary>
    private static string? Canonical(string? activity, Dictionary<string, string> canonicalByLower)
        => activity is not null && canonicalByLower.TryGetValue(activity, out var canonical) ? canonical : null;
}

/// <summary>Проекция сценария истекла.</summary>
public sealed class ScenarioProjectionExpiredException : Exception
{
    /// <summary>
    /// Always carries the fixed message asking the user to recompute the scenario.
    /// </summary>
    public ScenarioProjectionExpiredException()
        : base("Проекция сценария истекла — пересчитайте сценарий.")
    {
    }
}
