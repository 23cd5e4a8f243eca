/*
 * Names a catalog's processes and themes by asking a chat model in batches of ProcessBatchSize,
 * and falls back to deterministic names wherever the model returns none. Processes are named
 * first, in ascending LocalId order. Their names then feed both the theme fallbacks and the theme
 * prompts. Both passes share one NamingChat wrapper and one failure list, so the summary reports
 * failed batches from both. Each pass passes its own taken-name list to every one of its batches
 * with rejectTaken set.
 */
using System.Globalization;
using Microsoft.Extensions.AI;
using WelveLia.TaskMining.Engine.Processes;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// Names discovered processes and themes after step-1 discovery. Processes are named in batches,
/// always in chronological order with prior names passed as context.
/// Themes are named in batches, each against the processes it contains.
/// </summary>
public static class ProcessNamer
{
    /// <summary>
    /// Placeholder line for a theme prompt when none of the theme's process ids has a name, so the
    /// "processes" section is never empty.
    /// </summary>
    private const string NoThemeProcesses
        = "  - (процессов нет: работа повторяется, но устойчивого ядра не дала)";

    /// <summary>
    /// Public entry point that uses Task.Delay as the wait function; the internal overload accepts
    /// any delay function instead.
    /// </summary>
    public static Task<(IReadOnlyDictionary<int, string> ProcessNames,
                        IReadOnlyDictionary<int, string> ThemeNames,
                        ProcessNamingSummary Summary)> NameAsync(
        ProcessCatalog catalog, IChatClient chat, NamingSettings settings,
        CancellationToken cancellationToken)
        => NameAsync(catalog, chat, settings, cancellationToken, Task.Delay);

    internal static async Task<(IReadOnlyDictionary<int, string> ProcessNames,
                                IReadOnlyDictionary<int, string> ThemeNames,
                                ProcessNamingSummary Summary)> NameAsync(
        ProcessCatalog catalog, IChatClient chat, NamingSettings settings,
        CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        // Settings are validated and the process template is resolved once, before any
        // cancellation check or chat call.
        settings.Validate();
        var template = settings.ProcessesTemplate();
        cancellationToken.ThrowIfCancellationRequested();
        var namingChat = new NamingChat(chat, delay);
        var failures = new List<string>();

        var (processNames, heuristicCount) = await NameProcessesAsync(
            catalog.Processes, template, namingChat, settings, failures, cancellationToken);
        // Counts names that duplicate another when case is ignored. For example, "Отчёт", "отчёт"
        // and "Склад" give 3 − 2 = 1.
        var repeatedCount = processNames.Count - processNames.Values
            .Select(name => name.ToLowerInvariant()).Distinct(StringComparer.Ordinal).Count();

        // Themes are named only after processes, because both theme fallbacks and theme prompts
        // read processNames.
        var themeNames = await NameThemesAsync(
            catalog.Themes, processNames, namingChat, settings, failures, cancellationToken);

        // The theme count comes from the catalog, not from the number of theme names produced.
        var summary = new ProcessNamingSummary(
            processNames.Count, catalog.Themes.Count, heuristicCount, repeatedCount,
            failures.Count, failures);
        return (processNames, themeNames, summary);
    }

    private static async Task<(OrderedDictionary<int, string> Names, int Heuristic)> NameProcessesAsync(
        IReadOnlyList<DiscoveredProcess> processes, string template,
        NamingChat chat, NamingSettings settings, List<string> failures,
        CancellationToken cancellationToken)
    {
        var ordered = processes.OrderBy(process => process.LocalId).ToList();
        var names = new OrderedDictionary<int, string>();
        var heuristicCount = 0;
        var taken = new List<string>();

        // Fixed-size batches: 25 processes with a batch size of 10 start at 0, 10 and 20, are
        // labelled 1, 2 and 3, and the last batch holds 5.
        for (var start = 0; start < ordered.Count; start += settings.ProcessBatchSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = ordered.Skip(start).Take(settings.ProcessBatchSize).ToList();
            // The builder callback receives the batch's pending processes and the current taken
            // names. The label only identifies this batch in failure messages.
            var (batchNames, failure) = await BatchNaming.NameBatchAsync(
                chat, batch, ProcessId,
                (pending, names) => BuildProcessPrompt(template, pending, names,
                    settings.ProcessTakenNamesCap),
                taken, settings.MaxAttempts, $"processes batch {BatchNumber(start, settings.ProcessBatchSize)}",
                rejectTaken: true, cancellationToken);
            // A failed batch does not stop the loop; its unnamed processes get heuristic names
            // below.
            if (failure is not null) failures.Add(failure);

            foreach (var process in batch)
            {
                // Results are keyed by the invariant string id from ProcessId, so the lookup uses
                // the same form.
                if (batchNames.TryGetValue(ProcessId(process), out var name)) names[process.LocalId] = name;
                else
                {
                    // Each process the model left unnamed gets a deterministic name from its core
                    // and operation counts, and is counted in the summary.
                    names[process.LocalId] = HeuristicProcessName.Of(process.Core, process.OperationNameCounts);
                    heuristicCount++;
                }
            }
        }
        return (names, heuristicCount);
    }

    private static async Task<OrderedDictionary<int, string>> NameThemesAsync(
        IReadOnlyList<DiscoveredTheme> themes, IReadOnlyDictionary<int, string> processNames,
        NamingChat chat, NamingSettings settings, List<string> failures,
        CancellationToken cancellationToken)
    {
        // Every theme starts with its fallback name, so themes the model skips still get an entry.
        var names = HeuristicThemeNames(themes, processNames);
        var ordered = themes.OrderBy(theme => theme.LocalId).ToList();
        var template = NamingPrompts.ThemesDefault;
        var taken = new List<string>();

        // Themes reuse the process batch size and the process taken-names cap.
        for (var start = 0; start < ordered.Count; start += settings.ProcessBatchSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var batch = ordered.Skip(start).Take(settings.ProcessBatchSize).ToList();
            var (batchNames, failure) = await BatchNaming.NameBatchAsync(
                chat, batch, ThemeId,
                (pending, names) => BuildThemePrompt(
                    template, pending, processNames, names, settings.ProcessTakenNamesCap),
                taken, settings.MaxAttempts, $"themes batch {BatchNumber(start, settings.ProcessBatchSize)}",
                rejectTaken: true, cancellationToken);
            if (failure is not null) failures.Add(failure);

            // Ids come back as strings produced by ThemeId and are parsed with the same invariant
            // culture. Model names overwrite the fallbacks.
            foreach (var (id, name) in batchNames)
                names[int.Parse(id, CultureInfo.InvariantCulture)] = name;
        }
        return names;
    }

    /// <summary>
    /// Deterministic fallback: the name of the theme's lowest-id named process, else its top
    /// operation, else a numbered label. Themes the model does not name keep this name.
    /// </summary>
    private static OrderedDictionary<int, string> HeuristicThemeNames(
        IReadOnlyList<DiscoveredTheme> themes, IReadOnlyDictionary<int, string> processNames)
    {
        var names = new OrderedDictionary<int, string>();
        foreach (var theme in themes)
        {
            // Picks the name of the lowest-id process that has a name. For example, with ids [7,
            // 3] and only 7 named, the result is 7's name. Otherwise the top operation is used,
            // else "Тема" plus the id.
            var fromProcesses = theme.ProcessLocalIds
                .Order().Where(processNames.ContainsKey).Select(processId => processNames[processId])
                .FirstOrDefault();
            names[theme.LocalId] = fromProcesses ?? theme.TopOperations.FirstOrDefault()
                ?? "Тема " + theme.LocalId.ToString(CultureInfo.InvariantCulture);
        }
        return names;
    }

    private static string ProcessId(DiscoveredProcess process)
        => process.LocalId.ToString(CultureInfo.InvariantCulture);

    private static string ThemeId(DiscoveredTheme theme)
        => theme.LocalId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Converts a zero-based start offset into a one-based batch number. For example, start 20 with
    /// size 10 gives "3".
    /// </summary>
    private static string BatchNumber(int start, int batchSize)
        => (start / batchSize + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Fills only the "processes" and "taken" fields, so Render throws FormatException if the
    /// template names any other field.
    /// </summary>
    private static string BuildProcessPrompt(string template, IReadOnlyList<DiscoveredProcess> batch,
        IReadOnlyList<string> taken, int takenNamesCap) =>
        PromptFormatting.Render(template, new Dictionary<string, string>
        {
            ["processes"] = string.Join("\n\n", batch.Select(process =>
                $"### Процесс {ProcessId(process)}\n" +
                $"Основное приложение: {process.ObjectType}\n" +
                $"Типичный порядок шагов:\n{Steps(process)}\n" +
                $"Примеры из рабочих дней:\n{Examples(process)}")),
            ["taken"] = BatchNaming.TakenNamesBlock(taken, takenNamesCap)
        });

    private static string BuildThemePrompt(string template, IReadOnlyList<DiscoveredTheme> batch,
        IReadOnlyDictionary<int, string> processNames, IReadOnlyList<string> taken,
        int takenNamesCap) =>
        PromptFormatting.Render(template, new Dictionary<string, string>
        {
            ["themes"] = string.Join("\n\n", batch.Select(theme =>
            {
                // Lists the theme's process names in the theme's own id order, skipping ids that
                // have no name.
                var names = string.Join("\n", theme.ProcessLocalIds
                    .Where(processNames.ContainsKey)
                    .Select(processId => "  - " + processNames[processId]));
                return $"### Тема {ThemeId(theme)}\n" +
                       $"Основное приложение: {theme.ObjectType}\n" +
                       "Процессы темы:\n" + (names.Length > 0 ? names : NoThemeProcesses) + "\n" +
                       "Главные операции темы:\n" +
                       string.Join("\n", theme.TopOperations.Select(
                           operation => "  - " + operation));
            })),
            ["taken"] = BatchNaming.TakenNamesBlock(taken, takenNamesCap)
        });

    /// <summary>
    /// Numbers flow steps from 1. For example, a flow of [A, B] renders as "  1. A" and "  2. B" on
    /// separate lines.
    /// </summary>
    private static string Steps(DiscoveredProcess process) =>
        string.Join("\n", process.Flow
            .Select((step, position) => "  " + (position + 1).ToString(CultureInfo.InvariantCulture) + ". " + step));

    /// <summary>
    /// Each example sequence becomes one bullet with its steps joined by " -&gt; ".
    /// </summary>
    private static string Examples(DiscoveredProcess process) =>
        string.Join("\n", process.Examples
            .Select(example => "  - " + string.Join(" -> ", example)));
}
