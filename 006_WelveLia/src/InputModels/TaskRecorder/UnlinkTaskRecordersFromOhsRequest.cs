/*
 * Names the recorders to unlink by id, and the list is marked Required.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public class UnlinkTaskRecordersFromOhsRequest
{
    [Required]
    public List<int> RecorderIds { get; set; }
}
