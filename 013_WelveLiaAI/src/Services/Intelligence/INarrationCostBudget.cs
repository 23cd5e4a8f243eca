/*
 * Tries to consume a token count; the bool says whether it was granted.
 */
namespace WelveLia.AI.Services.Intelligence;

public interface INarrationCostBudget
{
    Task<bool> TryConsumeAsync(int tokens, CancellationToken ct);
}
