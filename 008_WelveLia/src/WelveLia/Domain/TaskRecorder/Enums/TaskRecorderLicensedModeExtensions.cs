namespace WelveLia.Domain.TaskRecorder.Enums;

public static class TaskRecorderLicensedModeExtensions
{
    /// <summary>
    /// True when every bit of flag is set in value; None is always set.
    /// </summary>
    public static bool HasFlagFast(this TaskRecorderLicensedMode value, TaskRecorderLicensedMode flag) => (value & flag) == flag;
}
