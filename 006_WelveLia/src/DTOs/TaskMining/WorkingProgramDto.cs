/*
 * Describes one program or URL entry: how it is matched, its creation date, departments and group.
 */
using WelveLia.Domain.TaskRecorder.Enums;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.DTOs.TaskMining;

/// <summary>
/// Required on the non-nullable int Id always passes validation, so 0 is accepted.
/// </summary>
public record WorkingProgramDto(
    [Required] int Id,
    [Required] string ProcessName,
    string OriginalProcessName,
    ProgramsSearchOptionsType ProgramSearchOption,
    bool IsUrl,
    string Name,
    string Description,
    DateTime CreationDate,
    List<WorkingProgramDepartmentDto> Departments,
    WorkingProgramGroupDto Group
);
