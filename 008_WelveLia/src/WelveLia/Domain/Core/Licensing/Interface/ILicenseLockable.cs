namespace WelveLia.Domain.Core.Licensing.Interface;

/// <summary>
/// Add lock functions to license structure.
/// </summary>
public interface ILicenseLockable : ILicenseBlockUntil
{
    /// <summary>
    /// BlockedUntil is get-only, so this is the interface's only way to set it.
    /// </summary>
    void Lock(DateTime blockedUntil);
}
