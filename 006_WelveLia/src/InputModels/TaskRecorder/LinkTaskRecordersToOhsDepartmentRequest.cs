/*
 * Links several recorders to one department, given as DepartmentId and DepartmentValue; the list
 * of recorder ids is marked Required.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public class LinkTaskRecordersToOhsDepartmentRequest
{
    [Required]
    public List<int> RecorderIds { get; set; }

    public string DepartmentId { get; set; }

    public string DepartmentValue { get; set; }
}
