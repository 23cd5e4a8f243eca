using System.Collections.Immutable;
using System.Globalization;

using Microsoft.Extensions.AI;

using WelveLia.TaskMining.Engine.Operations;

namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// Names the detected operations of a mine with coined titles, grouped by
/// department: the processes of one department form a prompt batch in which
/// titles must not repeat, while department batches run concurrently.
/// </summary>
public static class OperationNamer
{
    /// <summary>The label batches of operations without a department share.</summary>
    private const string NoDepartment = "<без отдела>";

    /// <summary>
    /// Names every operation of a mine. Batches that still fail after
    /// <see cref="NamingSettings.MaxAttempts"/> keep their operations without
    /// a name.
    /// </summary>
    /// <param name="operations">The operations, in their canonical order.</param>
    /// <param name="clusterNames">The naming step's title per cluster letter.</param>
    /// <param name="chat">The chat client questions are asked through.</param>
    /// <param name="settings">The naming knobs, prompts, and concurrency bounds.</param>
    /// <param name="cancellationToken">Cancels the naming; already-named batches are discarded.</param>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled.</exception>
    public static Task<(IReadOnlyDictionary<int, string> Names, OperationNamingSummary Summary)> NameAsync(
        IReadOnlyList<Operation> operations,
        IReadOnlyDictionary<int, string> clusterNames,
        IChatClient chat,
        NamingSettings settings,
        CancellationToken cancellationToken)
    {
        return NameAsync(operations, clusterNames, chat, settings, cancellationToken, Task.Delay);
    }

    /// <summary>The naming with an injectable delay, so tests run without real waits.</summary>
    internal static async Task<(IReadOnlyDictionary<int, string> Names, OperationNamingSummary Summary)> NameAsync(
        IReadOnlyList<Operation> operations,
        IReadOnlyDictionary<int, string> clusterNames,
        IChatClient chat,
        NamingSettings settings,
        CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        // Validation runs before the first request, so bad settings fail without any chat traffic.
        settings.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        NamingChat namingChat = new(chat, delay);
        string template = NamingPrompts.Resolve(
            settings.PromptOverrides, "name_patterns_draft", NamingPrompts.OperationsDefault);
        IReadOnlyList<(IReadOnlyList<KeyValuePair<int, string>> Named, IReadOnlyList<string> FailureReasons)> groups =
            await InOrderParallel.MapAsync(
                GroupByDepartment(operations),
                settings.OperationConcurrency,
                (group, token) => NameDepartmentAsync(
                    group.Department, group.Operations, template, clusterNames, namingChat, settings, token),
                cancellationToken);
        OrderedDictionary<int, string> named = new();
        List<string> failures = [];
        foreach ((IReadOnlyList<KeyValuePair<int, string>> batchNamed, IReadOnlyList<string> batchFailures) in groups)
        {
            foreach ((int localId, string title) in batchNamed)
            {
                // The indexer overwrites rather than throws, so a local id seen twice keeps its
                // last title. Insertion order follows the order of the returned groups.
                named[localId] = title;
            }

            failures.AddRange(batchFailures);
        }

        // A cancellation arriving after the last batch still discards the merged names, as
        // NameAsync promises.
        cancellationToken.ThrowIfCancellationRequested();
        OperationNamingSummary summary = new(
            NamedOperationCount: named.Count,
            NamedPatternCount: named.Values.Distinct(StringComparer.Ordinal).Count(),
            FailedBatchCount: failures.Count,
            SkippedOperationCount: operations.Count - named.Count,
            FailureReasons: failures);
        return (named, summary);
    }

    /// <summary>
    /// Groups the operations by their representative step's department, the
    /// largest departments first (ties in first-seen order) and the operations
    /// within a department by descending support, then local id, so one batch
    /// never mixes departments and a named title keeps earning its weight
    /// across requests.
    /// </summary>
    private static IReadOnlyList<(string Department, IReadOnlyList<Operation> Operations)> GroupByDepartment(
        IReadOnlyList<Operation> operations)
    {
        List<(string Department, List<Operation> Operations)> groups = [];
        Dictionary<string, int> indexByDepartment = new(StringComparer.Ordinal);
        // Null cannot be a Dictionary key, so operations without a department keep their group
        // index here instead.
        int? noDepartmentIndex = null;
        foreach (Operation operation in operations)
        {
            int? index = operation.Department is null
                ? noDepartmentIndex
                : indexByDepartment.TryGetValue(operation.Department, out int found) ? found : null;
            if (index is null)
            {
                index = groups.Count;
                groups.Add((operation.Department, []));
                if (operation.Department is null)
                {
                    noDepartmentIndex = groups.Count - 1;
                }
                else
                {
                    indexByDepartment[operation.Department] = groups.Count - 1;
                }
            }

            groups[index.Value].Operations.Add(operation);
        }

        // A stable sort keeps first-seen order among departments of one size.
        return [.. groups
            .Select(group => (group.Department, Operations: (IReadOnlyList<Operation>)[..group.Operations
                .OrderByDescending(operation => operation.Support)
                .ThenBy(operation => operation.LocalId)]))
            .OrderByDescending(group => group.Operations.Count)];
    }

    /// <summary>
    /// Names one department's operations, <see cref="NamingSettings.OperationBatchSize"/>
    /// at a time; every named title joins the department's own taken list, so
    /// no two operations of one department share one.
    /// </summary>
    private static async Task<(IReadOnlyList<KeyValuePair<int, string>> Named, IReadOnlyList<string> FailureReasons)>
        NameDepartmentAsync(
            string? department,
            IReadOnlyList<Operation> group,
            string template,
            IReadOnlyDictionary<int, string> clusterNames,
            NamingChat chat,
            NamingSettings settings,
            CancellationToken cancellationToken)
    {
        // An empty department and a null one form separate groups, yet both report failures under
        // this same label.
        string label = string.IsNullOrEmpty(department) ? NoDepartment : department;
        List<KeyValuePair<int, string>> named = [];
        // Each call gets its own list, so concurrently running departments never touch one
        // another's taken titles. The list lives across this department's batches only.
        List<string> taken = [];
        List<string> failures = [];
        // The batch size is the loop step. For example, 25 operations with a size of 10 give
        // batches of 10, 10 and 5.
        for (int start = 0; start < group.Count; start += settings.OperationBatchSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            List<Operation> batch = [.. group.Skip(start).Take(settings.OperationBatchSize)];
            // This is a 1-based batch number for the failure label. A start of 20 with a size of
            // 10 gives "3".
            string batchNumber = (start / settings.OperationBatchSize + 1).ToString(CultureInfo.InvariantCulture);
            (IReadOnlyDictionary<string, string> titles, string? failureReason) = await BatchNaming.NameBatchAsync(
                chat,
                batch,
                IdOf,
                (pending, takenTitles) => BuildPrompt(template, pending, takenTitles, clusterNames, settings.OperationTakenNamesCap),
                taken,
                settings.MaxAttempts,
                $"{label} batch {batchNumber}",
                rejectTaken: false,
                cancellationToken);
            foreach ((string idText, string title) in titles)
            {
                // The keys are parsed back from the ids IdOf produced, both in invariant culture.
                // A key that is not an integer throws FormatException.
                named.Add(KeyValuePair.Create(int.Parse(idText, CultureInfo.InvariantCulture), title));
            }

            if (failureReason is not null)
            {
                failures.Add(failureReason);
            }
        }

        return (named, failures);
    }

    /// <summary>The operation's model-facing identifier — its mine-wide local id.</summary>
    private static string IdOf(Operation operation) => operation.LocalId.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Renders the batch's prompt: each operation with its numbered steps,
    /// each step carrying the naming step's cluster name so the model coins
    /// the title from the work itself, not from cluster letters.
    /// </summary>
    private static string BuildPrompt(
        string template,
        IReadOnlyList<Operation> batch,
        IReadOnlyList<string> taken,
        IReadOnlyDictionary<int, string> clusterNames,
        int takenNamesCap)
    {
        // A blank line separates the operations so each "###" heading starts its own block.
        string operationsText = string.Join("\n\n", batch.Select(operation =>
            $"### Операция {IdOf(operation)}\n" +
            $"Шаги операции в порядке выполнения:\n{Steps(operation, clusterNames)}"));
        return PromptFormatting.Render(template, new Dictionary<string, string>
        {
            ["operations"] = operationsText,
            ["taken"] = BatchNaming.TakenNamesBlock(taken, takenNamesCap),
        });
    }

    /// <summary>The operation's steps in order, each with its naming step's name.</summary>
    private static string Steps(Operation operation, IReadOnlyDictionary<int, string> clusterNames)
        => string.Join("\n", operation.Sequence.Select((letter, position) =>
        {
            string cluster = "cluster_" + letter.ToString(CultureInfo.InvariantCulture);
            // A letter without a title from the naming step falls back to its raw cluster label,
            // so every step still prints.
            string title = clusterNames.TryGetValue(letter, out string? named) ? named : cluster;
            // Step positions are 1-based to match the "in execution order" heading.
            return $"  {(position + 1).ToString(CultureInfo.InvariantCulture)}. {title}";
        }));
}
