namespace WelveLia.AI.Models.Telemetry;

/// <summary>
/// Adoption signals — how many items are set up and actually used, as counts
/// only.
/// </summary>
public sealed record AdoptionTelemetry
{
    /// <summary>
    /// Every member is an int, so Empty cannot change and equality compares each count by value.
    /// </summary>
    public static AdoptionTelemetry Empty { get; } = new();

    public int Total { get; init; }
    public int WithIntentMap { get; init; }
    public int WithReferencePeriod { get; init; }
    public int WithCompletedRun { get; init; }
    public int WithoutAnyRun { get; init; }
    public int WithObjectTypes { get; init; }
}
