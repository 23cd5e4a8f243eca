/*
 * Records token usage entries and checks a user's budget for an operation type.
 */
namespace WelveLia.AI.Services.TokenTracking;

public interface ITokenUsageLogger
{
    Task LogAsync(TokenUsageEntry entry, CancellationToken cancellationToken = default);
    Task<string?> CheckBudgetAsync(string userId, string operationType, CancellationToken cancellationToken = default);
}
