using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// Data-driven per-case prediction: <b>remaining-time regression</b> trained on the run's own
/// completed reference cases + <b>breach classification</b>.
/// </summary>
public interface IMlRiskPredictor
{
    /// <summary>Predicts remaining days per case (regression) and breach probabilities.
    /// When a model cannot train, only the heuristic field is populated.</summary>
    MlRiskOutput PredictRemaining(
        IReadOnlyList<EventTrace> referenceTraces,
        IReadOnlyList<EventTrace> runningCases,
        DateTime asOfUtc);

    /// <summary>Trains the reference remaining-time regression explicitly. Null when it cannot train.</summary>
    MlRemainingModel? TryTrain(IReadOnlyList<EventTrace> referenceTraces);
}
