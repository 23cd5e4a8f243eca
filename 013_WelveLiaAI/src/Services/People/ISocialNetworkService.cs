namespace WelveLia.AI.Services.People;

/// <summary>
/// Sieť ľudí (vykonávateľov) procesu.
/// </summary>
public interface ISocialNetworkService
{
    /// <summary>
    /// Zostaví graf ľudí procesu podľa query.
    /// </summary>
    Task<PeopleGraphResult> BuildPeopleGraphAsync(
        Guid businessProcessId, PeopleGraphQuery query, CancellationToken cancellationToken);

    /// <summary>
    /// Aktivity daného vykonávateľa v období.
    /// </summary>
    Task<IReadOnlyList<string>> GetPerformerActivitiesAsync(
        Guid businessProcessId, string performerKey,
        DateTime from, DateTime to, CancellationToken cancellationToken);
}
