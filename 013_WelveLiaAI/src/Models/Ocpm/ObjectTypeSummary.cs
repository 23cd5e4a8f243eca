namespace WelveLia.AI.Models.Ocpm;

/// <summary>
/// Volume summary for one object type: how many objects and how many links are attributed to it
/// in the slice.
/// </summary>
public sealed record ObjectTypeSummary(
    string ObjectType,
    int ObjectCount,
    long LinkCount,
    IReadOnlyDictionary<string, int> ObjectCountBySource);
