namespace WelveLia.Domain.Core.Telemetry.Enums;

/// <summary>
/// Defines the type of license operation.
/// </summary>
public enum LicenseEventOperation
{
    /// <summary>
    /// License assigned to user.
    /// </summary>
    Assigned = 1,

    /// <summary>
    /// License removed from user.
    /// </summary>
    Removed = 2
}
