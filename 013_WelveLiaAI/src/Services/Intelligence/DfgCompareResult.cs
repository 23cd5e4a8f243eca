using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>Directly-follows graph difference between a baseline and a candidate period.</summary>
public sealed record DfgCompareResult(
    DfgDiff Diff,
    int BaselineCaseCount,
    int CandidateCaseCount,
    int BoundaryCaseCount);
