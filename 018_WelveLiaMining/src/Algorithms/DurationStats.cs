namespace WelveLia.Mining.Algorithms;

/// <summary>Arithmetic mean + standard deviation of duration samples.</summary>
public sealed record DurationStats(double Mean, double StandardDeviation);
