namespace WelveLia.AI.Models.Ocpm;

/// <summary>
/// Observed transition between two attributed states on the same object lifespan.
/// </summary>
public sealed record ObjectStateTransition(
    string FromState,
    string ToState,
    int Frequency,
    TimeSpan AvgTransitionTime);
