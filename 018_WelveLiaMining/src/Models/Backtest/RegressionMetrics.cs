/*
 * Immutable record of three error measures and the count they cover, compared by value.
 */
namespace WelveLia.Mining.Models.Backtest;

public sealed record RegressionMetrics(
    double Mae,
    double Rmse,
    double MedianAbsoluteError,
    int Count)
{
    /// <summary>
    /// One shared all-zero instance, returned each time.
    /// </summary>
    public static RegressionMetrics Empty { get; } = new(0, 0, 0, 0);
}
