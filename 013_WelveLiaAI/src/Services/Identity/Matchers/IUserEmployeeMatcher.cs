/*
 * A matcher tier: TierOrder and TierName label it, and FindCandidatesAsync returns candidates for
 * one user.
 */
namespace WelveLia.AI.Services.Identity.Matchers;

public interface IUserEmployeeMatcher
{
    int TierOrder { get; }
    string TierName { get; }
    Task<IReadOnlyList<MatchCandidate>> FindCandidatesAsync(Guid userId, CancellationToken cancellationToken);
}
