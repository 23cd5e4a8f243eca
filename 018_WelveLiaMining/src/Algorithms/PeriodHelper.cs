#nullable enable

using System;
using System.Collections.Generic;
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

/// <summary>
/// Maps timestamps to time-period bucket starts and infers granularity from data span.
/// </summary>
public static class PeriodHelper
{
    /// <summary>
    /// Infers an appropriate <see cref="PeriodGranularity"/> from the given data span.
    /// Less than 2 weeks → Day; less than 3 months → Week; otherwise → Month.
    /// </summary>
    public static PeriodGranularity InferGranularity(TimeSpan dataSpan)
    {
        // The bounds are exclusive. A span of exactly 14 days gives Week, and exactly 90 days
        // gives Month.
        if (dataSpan.TotalDays < 14)
            return PeriodGranularity.Day;

        if (dataSpan.TotalDays < 90)
            return PeriodGranularity.Week;

        return PeriodGranularity.Month;
    }

    /// <summary>
    /// Returns the start date of the period bucket containing <paramref name="timestamp"/>.
    /// </summary>
    public static DateOnly GetPeriodStart(DateTime timestamp, PeriodGranularity granularity)
    {
        // The time of day is dropped with no time zone conversion, so buckets follow the
        // timestamp's own clock.
        return granularity switch
        {
            PeriodGranularity.Day =>
                DateOnly.FromDateTime(timestamp.Date),

            PeriodGranularity.Week =>
                GetMondayOfWeek(timestamp.Date),

            PeriodGranularity.Month =>
                new DateOnly(timestamp.Year, timestamp.Month, 1),

            _ => DateOnly.FromDateTime(timestamp.Date)
        };
    }

    /// <summary>
    /// Computes the total time span covered by the given traces (earliest event to latest event).
    /// </summary>
    public static TimeSpan ComputeDataSpan(IReadOnlyList<EventTrace> traces)
    {
        DateTime earliest = DateTime.MaxValue;
        DateTime latest = DateTime.MinValue;

        foreach (EventTrace trace in traces)
        {
            foreach (ActivityEvent evt in trace.Events)
            {
                if (evt.Timestamp < earliest)
                    earliest = evt.Timestamp;

                if (evt.Timestamp > latest)
                    latest = evt.Timestamp;
            }
        }

        // Only true when there were no events at all, because the sentinels were never replaced.
        if (earliest > latest)
            return TimeSpan.Zero;

        return latest - earliest;
    }

    /// <summary>
    /// Returns the Monday of the ISO week containing the given date.
    /// </summary>
    private static DateOnly GetMondayOfWeek(DateTime date)
    {
        // DayOfWeek counts Sunday as 0, so adding 6 before the modulo shifts the week to start on
        // Monday. For example, Sunday gives 6 days back, and Wednesday (3) gives 2.
        int daysFromMonday = ((int)date.DayOfWeek + 6) % 7; // Monday = 0, Sunday = 6
        return DateOnly.FromDateTime(date.AddDays(-daysFromMonday));
    }
}
