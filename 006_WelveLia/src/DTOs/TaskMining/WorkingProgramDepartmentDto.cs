/*
 * Identifies a department by id and name, and data annotations mark both as required.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.DTOs.TaskMining;

public record WorkingProgramDepartmentDto(
    [Required] string Id, 
    [Required] string Name
);
