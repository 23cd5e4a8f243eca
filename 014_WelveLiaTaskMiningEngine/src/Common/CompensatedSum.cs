namespace WelveLia.TaskMining.Engine.Common;

/// <summary>
/// Compensated summation (Neumaier's variant of Kahan). It does not change the order in which operands are combined,
/// so it stays deterministic.
/// </summary>
public static class CompensatedSum
{
  public static double Of(IEnumerable<double> values)
  {
    var accumulator = new Accumulator();
    foreach (var value in values)
    {
      accumulator.Add(value);
    }

    return accumulator.Total;
  }

  /// <summary>A running compensated total, for accumulations that cannot be expressed as a single sum.</summary>
  public struct Accumulator
  {
    private double total;
    private double compensation;

    public void Add(double value)
    {
      var sum = total + value;
      // Subtracting from the larger operand recovers the low bits that the rounded sum lost.
      // Adding 1e16, 1 and then -1e16 gives 1, where a plain sum gives 0.
      if (Math.Abs(total) >= Math.Abs(value))
      {
        compensation += total - sum + value;
      }
      else
      {
        compensation += value - sum + total;
      }

      total = sum;
    }

    /// <summary>
    /// A non-finite compensation, which follows an infinite or NaN operand, is dropped and the
    /// plain total returned.
    /// </summary>
    public readonly double Total => compensation == 0.0 || !double.IsFinite(compensation) ? total : total + compensation;
  }
}
