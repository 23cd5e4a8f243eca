namespace WelveLia.AI.Services.People;

/// <summary>
/// Porovnanie grafu ľudí dvoch období nad jedným procesom.
/// </summary>
public interface IPeopleGraphCompareService
{
    /// <summary>
    /// Porovná graf v základnom a kandidátskom období; šablóna query nesie metriku a filtre.
    /// </summary>
    Task<PeopleGraphCompareResult> CompareAsync(
        Guid businessProcessId,
        DateTime baselineFromUtc, DateTime baselineToUtc,
        DateTime candidateFromUtc, DateTime candidateToUtc,
        PeopleGraphQuery template,
        CancellationToken cancellationToken);
}

/// <summary>Stavy rozdielu hrán.</summary>
public static class PeopleDiffStatus
{
    /// <summary>
    /// Edge states: common means present in both periods, added means only in the candidate period,
    /// and removed means only in the baseline period.
    /// </summary>
    public const string Common = "common";
    public const string Added = "added";
    public const string Removed = "removed";
}
