/*
 * Builds an intelligence context from a request; cancellation is optional.
 */
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence;

public interface IIntelligenceContextBuilder
{
    Task<IntelligenceContext> BuildAsync(BuildContextRequest request, CancellationToken cancellationToken = default);
}
