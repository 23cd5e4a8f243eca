using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Common;
using WelveLia.TaskMining.Engine.Preprocessing;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// Gives short names to the systems that <c>SystemDetector</c> lists, one batch of systems per request. The most frequent window titles
/// of each system tell the model what the people of that system actually see on the screen.
/// </summary>
internal static class SystemLabels
{
    /// <summary>The window titles of each system that are put in the request.</summary>
    public const int TitlesPerSystem = 6;

    /// <summary>The systems put in one request.</summary>
    public const int SystemsPerRequest = 24;

    /// <summary>The longest shortened name that is returned as a system name.</summary>
    public const int SystemLabelMaxChars = 28;

    /// <summary>
    /// The shortened name of each given system; a system that gets no valid name keeps its technical name. When a batch cannot be
    /// named, its systems keep their technical names and the batch comes back as a named failure.
    /// </summary>
    public static async Task<(IReadOnlyDictionary<string, string> Labels, IReadOnlyList<string> Failures)> LabelAsync(
        IReadOnlyCollection<string> systems, PreprocessedEvents events, NamingChat chat, NamingSettings settings,
        CancellationToken cancellationToken)
    {
        // Every system starts mapped to itself, so a system the model does not name, or whose
        // batch fails, keeps its technical name.
        var labels = systems.ToDictionary(static system => system, static system => system, StringComparer.Ordinal);
        var failures = new List<string>();
        // Returning early skips the full pass over the events.
        if (systems.Count == 0)
        {
            return (labels, failures);
        }

        var titlesBySystem = Titles(events, systems, cancellationToken);
        // Sorting ordinally makes the batch contents and numbering independent of the order of the
        // input collection. For example, 50 systems give batches of 24, 24 and 2.
        var batches = systems.Order(StringComparer.Ordinal).Chunk(SystemsPerRequest).ToList();
        foreach (var (awarded, failure) in await InOrderParallel.MapAsync(batches, settings.ClusterConcurrency,
                     (batch, token) => LabelBatchAsync(batch, titlesBySystem, chat, settings, token), cancellationToken))
        {
            foreach (var (system, label) in awarded)
            {
                labels[system] = label;
            }

            if (failure is not null)
            {
                failures.Add(failure);
            }
        }

        return (labels, failures);
    }

    /// <summary>
    /// Names one batch in one request — the shortened name by system technical name. When the request fails, the whole batch is
    /// dropped and the failure is described.
    /// </summary>
    private static async Task<(IReadOnlyDictionary<string, string> Labels, string? Failure)> LabelBatchAsync(
        IReadOnlyList<string> batch, IReadOnlyDictionary<string, IReadOnlyList<string>> titlesBySystem, NamingChat chat,
        NamingSettings settings, CancellationToken cancellationToken)
    {
        // Systems are numbered by their position within this batch, so the model sees only 0..n-1
        // and the numbers restart in every batch. The number-to-system map is therefore valid only
        // for this batch.
        var systemByNumber = batch.Select(static (system, index) => (Number: index.ToString(CultureInfo.InvariantCulture), System: system))
            .ToDictionary(static pair => pair.Number, static pair => pair.System, StringComparer.Ordinal);
        var systems = batch.Select((system, index) =>
            {
                var titles = titlesBySystem.GetValueOrDefault(system, Array.Empty<string>()).Select(static title => "«" + title + "»");
                return $"### {index.ToString(CultureInfo.InvariantCulture)}\n" +
                    $"Техническое имя: {system}\nЗаголовки окон: {(string.Join(" | ", titles) is { Length: > 0 } joined ? joined : "— нет")}";
            });
        var prompt = PromptFormatting.Render(NamingPrompts.SystemsDefault, new Dictionary<string, string> { ["systems"] = string.Join("\n\n", systems) });
        var allowedIds = systemByNumber.Keys.ToHashSet(StringComparer.Ordinal);
        var label = $"systems batch of {batch.Count.ToString(CultureInfo.InvariantCulture)}";
        try
        {
            var awarded = await chat.CompleteJsonAsync(prompt, settings.MaxAttempts, label,
                parsed => LabelsFromResponse(parsed, allowedIds), cancellationToken);
            // The indexer cannot miss, because LabelsFromResponse keeps only numbers from
            // allowedIds, and those are exactly the keys of systemByNumber.
            return (awarded.ToDictionary(pair => systemByNumber[pair.Key], static pair => pair.Value, StringComparer.Ordinal), null);
        }
        catch (NamingFailedException failure)
        {
            // The batch keeps the technical names, the failure is named plainly.
            return (new Dictionary<string, string>(), NamingFailedException.Describe(failure, label));
        }
    }

    /// <summary>
    /// The answer as shortened name by system number — lenient to the envelope <c>{"systems":{…}}</c>. Unexpected numbers and names
    /// that are too long or empty are dropped.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> LabelsFromResponse(ModelValue payload, IReadOnlySet<string> allowedIds)
    {
        if (!payload.TryGetObject(out var root))
        {
            return new Dictionary<string, string>();
        }

        // The first envelope key holding an object is unwrapped. Without one, the root itself is
        // read as the number-to-name map.
        foreach (var key in AnswerKeys)
        {
            if (root.TryGetValue(key, out var section) && section.TryGetObject(out var answers))
            {
                root = answers;
                break;
            }
        }

        var labels = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (number, value) in root)
        {
            if (allowedIds.Contains(number) && value.TryGetString(out var text))
            {
                // Splitting on whitespace with no separators and rejoining collapses every run of
                // spaces, tabs and newlines into one space and trims the ends, so "  Главная\n
                // книга " becomes "Главная книга". The length limit is checked on this collapsed
                // text, and whitespace-only names end up empty and are dropped.
                var flat = string.Join(" ", text.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
                if (flat.Length > 0 && flat.Length <= SystemLabelMaxChars)
                {
                    labels[number] = flat;
                }
            }
        }

        return labels;
    }

    /// <summary>The most visited titles of each named system, up to <see cref="TitlesPerSystem"/> — ties in count keep the insertion order.</summary>
    private static Dictionary<string, IReadOnlyList<string>> Titles(
        PreprocessedEvents events, IReadOnlyCollection<string> systems, CancellationToken cancellationToken)
    {
        var systemSet = systems.ToHashSet(StringComparer.Ordinal);
        var processes = events.ProcessName.Values;
        var systemByProcess = new string[processes.Count];
        var visits = new Dictionary<string, FirstSeenCounter<string>>(StringComparer.Ordinal);
        for (var index = 0; index < events.Count; index++)
        {
            DistinctRows.CheckCancellation(index, cancellationToken);
            var processCode = events.ProcessName.CodeAt(index);
            // The application is computed once per process code and then cached in the array
            // indexed by that code.
            var system = systemByProcess[processCode] ??= Applications.ApplicationOf(processes[processCode]);
            if (!systemSet.Contains(system))
            {
                continue;
            }

            // Trimming makes titles that differ only in surrounding whitespace count as one title.
            // A system whose titles are all blank gets no entry and is shown with "— нет".
            var title = events.Target[index].Trim();
            if (title.Length == 0)
            {
                continue;
            }

            if (!visits.TryGetValue(system, out var countedTitles))
            {
                visits[system] = countedTitles = new FirstSeenCounter<string>();
            }

            countedTitles.Add(title, 1);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // OrderByDescending is stable, so titles with equal counts keep their first-seen order.
        return visits.ToDictionary(static pair => pair.Key,
            static pair => (IReadOnlyList<string>)pair.Value.InInsertionOrder.OrderByDescending(static entry => entry.Value).Take(TitlesPerSystem).Select(static entry => entry.Key).ToList(),
            StringComparer.Ordinal);
    }

    /// <summary>Возможные корни ответа (EN → RU).</summary>
    private static readonly string[] AnswerKeys = { "systems", "системы" };
}
