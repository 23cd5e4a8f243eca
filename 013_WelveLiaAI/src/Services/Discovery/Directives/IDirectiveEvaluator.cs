/*
 * Tier-specific directive evaluator: SupportedTier names the DirectiveTier it handles, and
 * EvaluateAsync checks one PigDirective against an EvaluationContext to produce a
 * DirectiveEvalResult.
 */
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Directives;

public interface IDirectiveEvaluator
{
    DirectiveTier SupportedTier { get; }

    Task<DirectiveEvalResult> EvaluateAsync(
        PigDirective directive,
        EvaluationContext context,
        CancellationToken cancellationToken);
}
