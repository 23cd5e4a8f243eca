/*
 * Maps each program id to the search option chosen for it when adding classified programs.
 */
using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.InputModels.TaskRecorder;

public class AddClassifiedProgramsRequest
{
    public Dictionary<Guid, ProgramsSearchOptionsType> ProgramsWithSearchOptions { get; set; }
}
