/*
 * Classified program with process, department, category, name, description and a productivity
 * flag.
 */
using WelveLia.Domain.TaskRecorder.Enums;

namespace GPT.Core.Models
{
    /// <summary>
    /// The search option defaults to Processes when omitted.
    /// </summary>
    public record ClassifiedProgramDto(
        Guid Id,
        int Index,
        string ProcessName,
        string DepartmentId,
        string Department,
        string Category,
        string Name,
        string Description,
        bool IsProductive,
        ProgramsSearchOptionsType ProgramSearchOption = ProgramsSearchOptionsType.Processes
    );
}
