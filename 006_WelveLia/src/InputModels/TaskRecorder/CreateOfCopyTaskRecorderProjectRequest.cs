/*
 * Requests a copy of the project FromProjectId under a new non-empty Name, with an optional
 * pagination constraint.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.InputModels.TaskRecorder;

public class CreateOfCopyTaskRecorderProjectRequest
{
    [Required]
    public Guid FromProjectId { get; set; }
    
    [Required]
    [MinLength(1)]
    public required string Name { get; set; }

    public WelveLia.Domain.TaskRecorder.Entities.PaginationConstraint? PaginationConstraintRequest { get; set; }

}
