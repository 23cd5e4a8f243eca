/*
 * Bundles the result of adding an action: the action, actions to add or update, templates to
 * update and an optional node id.
 */
namespace WelveLia.Domain.TaskRecorder.Entities;

public class AddActionResult
{
    public TaskRecorderProjectAction Action { get; set; }
    public List<TaskRecorderProjectAction> ActionsForAdd { get; set; }
    public List<TaskRecorderProjectAction> ActionsForUpdate { get; set; }
    public List<TaskRecorderProjectActionTemplate> TemplatesForUpdate { get; set; }
    public Guid? UpdateNodeId { get; set; }
}
