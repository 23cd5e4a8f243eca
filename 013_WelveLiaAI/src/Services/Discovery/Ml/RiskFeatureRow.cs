namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// ML.NET-строка: 8 признаков префикса + `Label` (log1p остатка,
/// только обучение) + `Breach`.
/// </summary>
internal sealed class RiskFeatureRow
{
    public float ElapsedHours { get; set; }
    public float PrefixLength { get; set; }
    public float DistinctActivities { get; set; }
    public float ReworkCount { get; set; }
    public float HourOfDay { get; set; }
    public float DayOfWeek { get; set; }
    public float TimeSinceLastEventHours { get; set; }
    /// <summary>
    /// Set only for training rows, as log(1 + remaining hours); it stays 0 when a row is built for
    /// prediction.
    /// </summary>
    public float Label { get; set; }
    public bool Breach { get; set; }
    /// <summary>
    /// Defaults to empty so the one-hot encoder never receives null.
    /// </summary>
    public string CurrentActivity { get; set; } = string.Empty;
}
