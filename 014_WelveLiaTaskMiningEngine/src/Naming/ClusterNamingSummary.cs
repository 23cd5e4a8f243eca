namespace WelveLia.TaskMining.Engine.Naming;

/// <summary>The naming pass's counters (how many rows are named/distinct/<c>cluster N</c>/thirty-letter-caption/over-long–template/sentence-disambiguated) plus how many naming calls failed and every failed-call reason.</summary>
public sealed record ClusterNamingSummary(
    int NamedCount, int DistinctCount, int FallbackCount, int CaptionLetterCount, int VagueCount, int DisambiguatedCount,
    int FailedBatchCount, int FailedSystemLabelBatchCount, IReadOnlyList<string> FailureReasons)
{
    /// <summary>The reasons compare by content, ordinally.</summary>
    public bool Equals(ClusterNamingSummary? other) =>
        other is not null && NamedCount == other.NamedCount && DistinctCount == other.DistinctCount && FallbackCount == other.FallbackCount
        && CaptionLetterCount == other.CaptionLetterCount && VagueCount == other.VagueCount && DisambiguatedCount == other.DisambiguatedCount
        && FailedBatchCount == other.FailedBatchCount && FailedSystemLabelBatchCount == other.FailedSystemLabelBatchCount
        && FailureReasons.SequenceEqual(other.FailureReasons, StringComparer.Ordinal);

    /// <summary>
    /// This combines only some of the fields that Equals compares, so equal summaries still hash
    /// equally. The reasons list is left out because Equals compares it by content, not by
    /// reference.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(NamedCount, DistinctCount, FallbackCount, VagueCount, FailedBatchCount, FailedSystemLabelBatchCount);
}
