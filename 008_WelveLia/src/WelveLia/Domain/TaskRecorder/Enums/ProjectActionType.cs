namespace WelveLia.Domain.TaskRecorder.Enums;

/// <summary>
/// Kind of a project action; HumanTask is the default.
/// </summary>
public enum ProjectActionType
{
    HumanTask
}
