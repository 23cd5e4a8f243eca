/*
 * Bundles ranked actions, recorded task actions, and the cluster size and gap settings into one
 * mutable object.
 */
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Services.TaskMining.Markup;

public class MarkupByEventsAndActionsProjectData
{
    /// <summary>
    /// Both lists stay null until they are assigned.
    /// </summary>
    public List<RankedAction> RankedActions { get; set; }

    public List<TaskRecorderProjectAction> Actions { get; set; }
    public int MinClusterSize{ get; set; }
    public int MaxClusterSize{ get; set; }
    public int MaxGap{ get; set; }
}
