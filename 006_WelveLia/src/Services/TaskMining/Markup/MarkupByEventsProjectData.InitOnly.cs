/*
 * Init-only settings with cluster size bounds, a maximum gap and ranked actions, without recorder
 * actions.
 */
using WelveLia.Domain.TaskMining.Entities;

namespace WelveLia.Services.TaskMining.Markup;

    public class MarkupByEventsProjectData
    {
        public int MinClusterSize { get; init; }
        public int MaxClusterSize { get; init; }
        public int MaxGap { get; init; }
        public List<RankedAction> RankedActions { get; init; } = null;
    }
