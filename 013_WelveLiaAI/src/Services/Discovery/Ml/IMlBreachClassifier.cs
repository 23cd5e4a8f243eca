using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>Trains a per-process breach classifier from the run's reference cases. Null when the
/// history says nothing varies (no signal to learn anything beyond SLA).</summary>
public interface IMlBreachClassifier
{
    /// <summary>
    /// slaHours sets the breach line. For example, 48 means a case running over two days counts as
    /// a breach.
    /// </summary>
    MlBreachModel? TryTrain(IReadOnlyList<EventTrace> referenceTraces, double slaHours);
}
