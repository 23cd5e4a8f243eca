/*
 * Immutable row for one timeline: identifier, line number, path text and case totals.
 */
using System;

namespace WelveLia.Mining.Models.BiExports;

public sealed record BiExportTimeline(
    Guid Id,
    int NumberLine,
    string Path,
    int TotalCaseCount,
    double TotalCaseProcent);
