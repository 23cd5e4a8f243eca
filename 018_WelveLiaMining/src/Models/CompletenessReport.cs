namespace WelveLia.Mining.Models;

/// <summary>
/// Completeness tagging over a whole log.
/// <para>Summarises the data period, the number of cases of each completeness kind, the
/// observed start and end activities, and the per-case classifications.</para>
/// </summary>
public sealed record CompletenessReport(
    DateTime? DataSpanStart,
    DateTime? DataSpanEnd,
    int TotalCases,
    int CompleteCases,
    int LeftTruncatedCases,
    int RightCensoredCases,
    int BothEndsCases,
    IReadOnlyList<string> StartActivities,
    IReadOnlyList<string> EndActivities,
    IReadOnlyList<CaseCompleteness> Cases)
{
    /// <summary>
    /// Shared instance for a log with no cases: both span bounds are null and every list is an
    /// empty array. IncompleteFraction returns 0.0 here because it guards against zero TotalCases.
    /// Otherwise, for example, 2+1+1 incomplete cases out of 10 gives 0.4.
    /// </summary>
    public static CompletenessReport Empty { get; } = new(
        DataSpanStart: null,
        DataSpanEnd: null,
        TotalCases: 0,
        CompleteCases: 0,
        LeftTruncatedCases: 0,
        RightCensoredCases: 0,
        BothEndsCases: 0,
        StartActivities: Array.Empty<string>(),
        EndActivities: Array.Empty<string>(),
        Cases: Array.Empty<CaseCompleteness>());

    /// <summary>Share of cases whose kind is anything other than "Complete"; for overall adequacy checks.</summary>
    public double IncompleteFraction =>
        TotalCases == 0 ? 0.0 : (double)(LeftTruncatedCases + RightCensoredCases + BothEndsCases) / TotalCases;
}
