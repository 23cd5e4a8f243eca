namespace WelveLia.AI.Models.BusinessProcesses;

/// <summary>
/// Observability modes of a business process (BusinessProcess.Observability), from least to most
/// automatic: Off, Manual, Reactive, Continuous, Autonomous.
/// </summary>
public static class ObservabilityMode
{
    public const string Off = "Off";
    public const string Manual = "Manual";
    public const string Reactive = "Reactive";
    public const string Continuous = "Continuous";
    public const string Autonomous = "Autonomous";

    public static readonly IReadOnlyList<string> All = [Off, Manual, Reactive, Continuous, Autonomous];

    /// <summary>An unknown or null mode counts as below every mode.</summary>
    public static bool IsAtLeast(string? mode, string minimum) =>
        mode is not null && All.Contains(mode) && Rank(mode) >= Rank(minimum);

    /// <summary>A manual upload may start discovery in any mode but Off; other triggers need Reactive or higher.</summary>
    public static bool AllowsTrigger(string? mode, bool isManualUpload) =>
        isManualUpload ? mode != Off : IsAtLeast(mode, Reactive);

    public static bool AllowsAutonomousActions(string? mode) => mode == Autonomous;

    private static int Rank(string mode) => All.ToList().IndexOf(mode);
}
