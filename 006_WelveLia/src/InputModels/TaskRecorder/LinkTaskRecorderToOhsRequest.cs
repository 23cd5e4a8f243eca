/*
 * Adds the id of the single recorder to link to the candidate link data.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public class LinkTaskRecorderToOhsRequest : LinkTaskRecorderToOhsCandidateModel
{
    [Required]
    public int RecorderId { get; set; }
}
