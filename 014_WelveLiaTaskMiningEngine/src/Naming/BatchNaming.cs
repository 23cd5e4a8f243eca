namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>The batch mechanics every "name these items in batches of <c>N</c>" stage shares: the answer-key-to-batch fitting (the answer lives
/// under whatever key the model invents, matched to the batch's ids; prefixed keys are reduced to their identifier, values must be non-blank
/// text), the repeated-request loop (re-send the complete original prompt for leftovers, up to three requests per item), the
/// duplicate filter (a name another item already has), and the "what is already taken" prompt block,
/// capped at the most recent names. An <see cref="ArgumentNullException"/> from a caller's building step is a caller bug and
/// deliberately not caught; the model's own malformations are <see cref="NamingFailedException"/>/<see cref="FormatException"/>, reported
/// through the result's failure.</summary>
internal static class BatchNaming
{
    private const int RepeatRequests = 2; // re-send the complete original prompt for leftovers, to this many more requests, three per item
    private const string NothingTaken = "  - (пока ничего)"; // for the first batch, before anything is named
    private static readonly string[] AnswerKeys = ["names", "названия"]; // the English answer key the instructions point at, else the equivalent under the prompt's own language keys

    /// <summary><paramref name="payload"/> as a <c>id → name</c> mapping: the answer object under whatever language key the model chose
    /// (English and Russian are accepted – <c>names</c>, <c>названия</c>; the one-value-object fallback is the caller's, because it needs
    /// the one-item batch it came from), an id either verbatim or reduced to its identifier when the model prefixes it with a title (a whole
    /// id that merely ends in a space and a number stays whole), non-blank string values only (blank ⇒ absent). Nothing or nonsense fits →
    /// the empty mapping.</summary>
    public static IReadOnlyDictionary<string, string> NamesFromResponse(ModelValue payload, IReadOnlySet<string> allowedIds)
    {
        if (!payload.TryGetObject(out var answer)) return new Dictionary<string, string>();
        foreach (var key in AnswerKeys)
            if (answer.TryGetValue(key, out var value) && value.TryGetObject(out var nested)) { answer = nested; break; }
        var names = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (rawId, value) in answer)
        {
            var id = rawId.Trim();
            // An id not allowed as given keeps only the part after its last space, e.g. "Cluster
            // c7" → "c7". With no space, LastIndexOf gives -1, so the whole id is kept.
            if (!allowedIds.Contains(id)) id = id[(id.LastIndexOf(' ') + 1)..];
            // A later key that reduces to the same id overwrites the earlier one. Blank or
            // non-string values are skipped, so that item stays pending.
            if (allowedIds.Contains(id) && value.TryGetString(out var name) && name.Trim().Length > 0) names[id] = name.Trim();
        }
        return names;
    }

    /// <summary>The "this is what is already taken" block: the last <paramref name="cap"/> names assigned so far, sorted ordinally, each
    /// on its own line, or the nothing-is-taken line when there are none.</summary>
    public static string TakenNamesBlock(IReadOnlyList<string> taken, int cap)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(cap, 1);
        // Keeps only the last cap names, then sorts them. With 10 taken and cap 4, the first 6 are
        // skipped.
        var lines = taken.Skip(Math.Max(0, taken.Count - cap)).Order(StringComparer.Ordinal).Select(static name => "  - " + name);
        var block = string.Join('\n', lines);
        return block.Length == 0 ? NothingTaken : block;
    }

    /// <summary>Naming one batch: the names the batch got (the names accepted are also added to <paramref name="taken"/>)
    /// and the first failure, if any (the caller re-sends the <em>whole batch</em>).
    /// Repeated-request loop: re-send the complete original prompt for leftovers to two more requests, three per item, keeping earlier answers.
    /// A request's failure ends the batch at once with what was named so far.
    /// With <paramref name="rejectTaken"/>, a name an earlier batch or another item in the same request already took is rejected, and the item is asked again.
    /// A rejected name counts as the item's last answer when no accepted one follows.</summary>
    public static async Task<(IReadOnlyDictionary<string, string> Names, string? Failure)> NameBatchAsync<T>(
        NamingChat chat, IReadOnlyList<T> batch, Func<T, string> idOf,
        Func<IReadOnlyList<T>, IReadOnlyList<string>, string> buildPrompt, List<string> taken,
        int maxAttempts, string label, bool rejectTaken, CancellationToken cancellationToken)
    {
        var named = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        var repeated = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        var pending = batch; // for the name(s) the model forgot, left out, renamed or could not give, the complete original prompt again
        for (var requestNumber = 0; requestNumber <= RepeatRequests; requestNumber++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only still-pending ids are accepted, so an answer that renames an already named item
            // is ignored.
            var allowedIds = pending.Select(idOf).ToHashSet(StringComparer.Ordinal);
            var requestLabel = requestNumber == 0 ? label : $"{label} (доспрос {requestNumber})";
            IReadOnlyDictionary<string, string> answered;
            try
            {
                // The prompt is built from the current taken list, which earlier requests of this
                // batch have already grown.
                var prompt = buildPrompt(pending, taken);
                answered = await chat.CompleteJsonAsync(prompt, maxAttempts, requestLabel,
                    parsed => NamesFromResponse(parsed, allowedIds), cancellationToken);
            }
            catch (Exception ex) when (ex is NamingFailedException or FormatException) { return (RepeatedThenNamed(repeated, named), NamingFailedException.Describe(ex, requestLabel)); } // this request's bad attempts are lost; the caller decides what that means
            // This set is rebuilt on every request from taken. Without rejectTaken it stays empty
            // and nothing is rejected.
            var filteredOut = rejectTaken ? taken.Select(static name => name.ToLowerInvariant()).ToHashSet(StringComparer.Ordinal) : []; // case-insensitive, trimmed – both already are
            foreach (var (id, name) in answered)
            {
                if (filteredOut.Contains(name.ToLowerInvariant())) { repeated[id] = name; continue; } // another item has it, or an earlier batch took it: try again on a later request
                named[id] = name;
                // This adds to the caller's list, so names accepted before a failed request stay
                // in it.
                taken.Add(name);
                if (rejectTaken) filteredOut.Add(name.ToLowerInvariant()); // duplicates are rare; filtering earlier means fewer repeated requests
            }
            // A rejected item is not in named, so it stays pending and is asked again on the next
            // request.
            pending = pending.Where(item => !named.ContainsKey(idOf(item))).ToList();
            if (pending.Count == 0) break;
        }
        return (RepeatedThenNamed(repeated, named), null);
    }

    /// <summary>The name assigned later wins; the earlier is dropped.</summary>
    private static OrderedDictionary<string, string> RepeatedThenNamed(OrderedDictionary<string, string> repeated, OrderedDictionary<string, string> named)
    {
        // Rejected names go in first. An accepted name for the same id replaces its value in
        // place, and ids found only in named follow after.
        var names = new OrderedDictionary<string, string>(repeated, StringComparer.Ordinal);
        foreach (var (id, name) in named) names[id] = name;
        return names;
    }
}
