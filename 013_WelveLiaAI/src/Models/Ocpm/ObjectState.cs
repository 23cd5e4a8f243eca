namespace WelveLia.AI.Models.Ocpm;

/// <summary>
/// Durability summary for an object state within an object type. Captures how many objects pass
/// through the state and how long they tend to stay there.
/// </summary>
public sealed record ObjectState(
    string Name,
    int ObjectCount,
    TimeSpan AvgSojournTime,
    TimeSpan MedianSojournTime);
