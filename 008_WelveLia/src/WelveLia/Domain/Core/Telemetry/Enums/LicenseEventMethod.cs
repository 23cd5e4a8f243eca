namespace WelveLia.Domain.Core.Telemetry.Enums;

/// <summary>
/// Defines how the license management action was initiated.
/// </summary>
public enum LicenseEventMethod
{
    /// <summary>
    /// Manual action performed by administrator.
    /// </summary>
    Manual = 1,

    /// <summary>
    /// Automatic action performed by system (Hangfire).
    /// </summary>
    Automatic = 2,

    /// <summary>
    /// Assignment of a concurrent licence.
    /// </summary>
    Concurrent = 3,

    /// <summary>
    /// Assignment of a named licence.
    /// </summary>
    Named = 4
}
