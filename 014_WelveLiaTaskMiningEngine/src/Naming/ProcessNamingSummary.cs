namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>
/// What the process naming produced for one mine.
/// <para>
/// A process name is one short Russian sentence — «<c>&lt;actor&gt; &lt;verb
/// forms&gt; &lt;object&gt; по шаблону: &lt;pattern codes&gt;</c>», for
/// example «<c>Оператор проверяет заявку по шаблону: p_efgrm</c>».
/// Every process gets a name, and a process whose naming
/// batch failed keeps a template-composed one. Only processes without
/// operation steps keep no name; that normally means classification produced a
/// non-linked action type.
/// </para>
/// </summary>
/// <param name="NamedProcessCount">
/// Processes that carry a name. With operations linked every process does:
/// the model's sentence when its batch produced one, otherwise the
/// template-composed fallback (<see cref="HeuristicCount"/>); the only
/// unnamed processes are those without operation steps.
/// </param>
/// <param name="NamedThemeCount">
/// Distinct process names. A single sentence is composed from the process's
/// own actions, so it is usually unique; a recurring one names the scenario in
/// its most concrete framing.
/// </param>
/// <param name="HeuristicCount">
/// The fallback's share of the names: composed from the steps' operation
/// names and the distinctive objects of their immediate actions when the
/// model's batch failed; a process without any sentence.
/// </param>
/// <param name="RepeatedCount">
/// Duplicate names other than the first; identical sentences are allowed.
/// </param>
/// <param name="FailedBatchCount">
/// Department batches whose singles could not be named within the attempt
/// budget.
/// </param>
/// <param name="FailureReasons">
/// The model's refusal to name, for up to the first three
/// <see cref="FailedBatchCount"/> batches, with the stylebook size in effect
/// then; shared reasons are grouped so one systemic cause — say a mine whose
/// every steering word sits in one department and scatters past every date —
/// reads once. Empty when nothing failed.
/// </param>
public sealed record ProcessNamingSummary(
    int NamedProcessCount,
    int NamedThemeCount,
    int HeuristicCount,
    int RepeatedCount,
    int FailedBatchCount,
    IReadOnlyList<string> FailureReasons)
{
    /// <summary>Compares the counts and the failure reasons element by element.</summary>
    public bool Equals(ProcessNamingSummary? other)
        => other is not null
            && NamedProcessCount == other.NamedProcessCount
            && NamedThemeCount == other.NamedThemeCount
            && HeuristicCount == other.HeuristicCount
            && RepeatedCount == other.RepeatedCount
            && FailedBatchCount == other.FailedBatchCount
            && FailureReasons.SequenceEqual(other.FailureReasons, StringComparer.Ordinal);

    /// <summary>Hashes the counts only.</summary>
    public override int GetHashCode()
        => HashCode.Combine(NamedProcessCount, NamedThemeCount, HeuristicCount, RepeatedCount, FailedBatchCount);
}
