namespace WelveLia.TaskMining.Engine.Common;

using System.Globalization;

/// <summary>
/// UTC epoch seconds and the UTC calendar date they fall on.
/// </summary>
public static class EpochSeconds
{
  /// <summary>
  /// Ticks are 100 ns, so multiplying by 100 gives nanoseconds. Kind is never read, so callers must
  /// pass UTC.
  /// </summary>
  public static double Of(DateTime utcTimestamp) => (utcTimestamp - DateTime.UnixEpoch).Ticks * 100L / 1e9;

  /// <summary>
  /// Floor puts negative fractions on the earlier day: -0.5 gives 1969-12-31.
  /// </summary>
  public static string UtcDate(double epochSeconds) => DateTime.UnixEpoch.AddSeconds(Math.Floor(epochSeconds)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
