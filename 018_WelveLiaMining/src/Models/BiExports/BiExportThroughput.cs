/*
 * Immutable per-status row holding a date range, its period count, an average and a median.
 */
using System;

namespace WelveLia.Mining.Models.BiExports;

public sealed record BiExportThroughput(
    string StatusName,
    DateTime StartPeriodDate,
    DateTime EndPeriodDate,
    int PeriodCount,
    double Average,
    double Median);
