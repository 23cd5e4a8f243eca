/*
 * Holds ranked actions with cluster size and gap values; the list stays null until it is assigned.
 */
using WelveLia.Domain.TaskMining.Entities;

namespace WelveLia.Services.TaskMining.Markup;

public class MarkupByEventsProjectData
{
    public List<RankedAction> RankedActions { get; set; }
    public int MinClusterSize{ get; set; }
    public int MaxClusterSize{ get; set; }
    public int MaxGap{ get; set; }
}
