namespace WelveLia.Domain.TaskRecorder.Enums;

/// <summary>
/// Equals is 0, so an unset option means exact matching.
/// </summary>
public enum ProgramsSearchOptionsType
{
    Equals = 0,
    StartsWith = 1,
    Contains = 2,
    EndsWith = 3,
    Regex = 4
}
