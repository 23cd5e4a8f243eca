namespace WelveLia.AI.Models.Ocel;

/// <summary>One event of a case, in order.</summary>
public sealed record OcelCaseStep(string Activity, DateTime TimestampUtc);
