namespace WelveLia.Mappings;

internal static class TimeSpanMeanExtensions
{
    /// <summary>The average of the durations; zero for none.</summary>
    public static TimeSpan Mean(this IEnumerable<TimeSpan> values)
    {
        long sum = 0, n = 0;
        foreach (var v in values) { sum += v.Ticks; n++; }
        return n == 0 ? TimeSpan.Zero : TimeSpan.FromTicks(sum / n);
    }
}
