/*
 * Selects which memory layers to load and caps the number of insights and actions. Organization is
 * off by default, while the other three layers are on.
 */
using System;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory
{
    public sealed record PipelineMemoryRequest
    {
        public bool IncludeOrganization { get; init; }
        public bool IncludeProcessKnowledge { get; init; } = true;
        public bool IncludeOperationalState { get; init; } = true;
        public bool IncludeActionLearning { get; init; } = true;
        public int InsightLimit { get; init; } = 10;
        public int ActionLimit { get; init; } = 5;
    }
}
