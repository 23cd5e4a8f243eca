/*
 * Shows a recorder's name, description, department and timestamps. The empty constructor leaves
 * them for callers to set, and the other copies them from a domain entity.
 */
namespace WelveLia.ViewModels.TaskRecorder;

public class HiddenTaskRecorderViewModel
{
    public int Id { get; set; }
    public string RecorderName { get; set; }
    public string Description { get; set; }
    public string Department { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DateUpdated { get; set; }

    public HiddenTaskRecorderViewModel()
    {
    }

    /// <summary>
    /// The entity type is fully qualified because the bare name TaskRecorder would resolve to the
    /// namespace here. A null argument throws on the first property read.
    /// </summary>
    public HiddenTaskRecorderViewModel(WelveLia.Domain.TaskRecorder.Entities.TaskRecorder taskRecorder)
    {
        Id = taskRecorder.Id;
        RecorderName = taskRecorder.Name;
        Description = taskRecorder.Description;
        Department = taskRecorder.Department;
        DateCreated = taskRecorder.CreationTime;
        DateUpdated = taskRecorder.UpdatedAt;
    }
}
