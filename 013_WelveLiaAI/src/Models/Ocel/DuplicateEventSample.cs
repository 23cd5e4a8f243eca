namespace WelveLia.AI.Models.Ocel;

/// <summary>One dedup-key example within a case+activity+second bucket.</summary>
public sealed record DuplicateEventSample(string CaseId, string Activity, DateTime Timestamp);
