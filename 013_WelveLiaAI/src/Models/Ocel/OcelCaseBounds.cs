namespace WelveLia.AI.Models.Ocel;

/// <summary>First and last event timestamp of one case.</summary>
public sealed record OcelCaseBounds(string CaseId, DateTime MinTimestamp, DateTime MaxTimestamp);
