/*
 * Renames a project by id, and Name is marked Required with at least one character.
 */
namespace WelveLia.InputModels.TaskRecorder;

using System.ComponentModel.DataAnnotations;

public class UpdateTaskRecorderProjectRequest
{
    [Required]
    public Guid Id { get; set; }

    [Required]
    [MinLength(1)]
    public string Name { get; set; }
}
