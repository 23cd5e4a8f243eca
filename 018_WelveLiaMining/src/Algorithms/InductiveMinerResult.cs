/*
 * Holds a discovered process tree and its flower fallback count.
 */
using WelveLia.Mining.Models;

namespace WelveLia.Mining.Algorithms;

public sealed record InductiveMinerResult(ProcessTree Tree, int FlowerFallbackCount);
