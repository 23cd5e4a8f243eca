/*
 * Holds one process's generated narrative, its window, timestamp and cache flag.
 */
namespace WelveLia.AI.Services.BusinessProcesses;

public sealed record BusinessProcessNarrativeResult(
    Guid BusinessProcessId,
    int WindowDays,
    string Narrative,
    DateTime GeneratedAt,
    bool FromCache);
