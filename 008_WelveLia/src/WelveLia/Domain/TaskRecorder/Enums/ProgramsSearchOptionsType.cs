namespace WelveLia.Domain.TaskRecorder.Enums;

/// <summary>
/// ExactMatch is 0, so an unset option means exact matching.
/// </summary>
public enum ProgramsSearchOptionsType
{
    ExactMatch = 0,
    StartsWith = 1,
    SubstringMatch = 2,
    EndsWith = 3,
    Regex = 4,
    Processes = 5
}
