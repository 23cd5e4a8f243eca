namespace WelveLia.Domain.Core.Licensing.Interface;

/// <summary>
/// Prolongation of trial PM license.
/// </summary>
public interface ILicenseBlockUntil
{
    /// <summary>
    /// Null means no block-until date has been set.
    /// </summary>
    DateTime? BlockedUntil { get; }
}
