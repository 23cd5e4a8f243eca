/*
 * Init-only settings with cluster size bounds, a maximum gap, ranked actions and the project's
 * recorder actions, fixed once the initializer runs.
 */
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Services.TaskMining.Markup;

    public class MarkupByEventsAndActionsProjectData
    {
        public int MinClusterSize { get; init; }
        public int MaxClusterSize { get; init; }
        public int MaxGap { get; init; }
        /// <summary>
        /// Stays null unless set in the initializer.
        /// </summary>
        public List<RankedAction> RankedActions { get; init; } = null;
        public List<TaskRecorderProjectAction> Actions { get; init; } = null!;
    }
