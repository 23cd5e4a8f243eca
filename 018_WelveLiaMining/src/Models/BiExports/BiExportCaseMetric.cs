/*
 * Immutable row tying a case to a timeline Guid, with two path flags.
 */
using System;

namespace WelveLia.Mining.Models.BiExports;

public sealed record BiExportCaseMetric(
    string CaseId,
    bool IsAlgorithmicPath,
    bool IsOptimalPath,
    Guid TimelineId);
