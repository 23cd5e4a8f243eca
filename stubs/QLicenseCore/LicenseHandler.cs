// Stand-in for QLicenseCore's LicenseHandler, LicenseInfo and PasswordException (licensing library
// not served by any registry). It cannot check a licence signature, so it accepts no licence.
using Microsoft.Extensions.Localization;

namespace QLicenseCore;

/// <summary>
/// Result of parsing a licence: its status, a message and the licence entity read from it. A value: the service
/// returns the default one for a licence with no text, and its callers read that one's Status.
/// </summary>
public struct LicenseInfo
{
    public LicenseStatus Status { get; set; }
    public string? ValidationMsg { get; set; }
    public object? Entity { get; set; }
}

public static class LicenseHandler
{
    /// <summary>
    /// Always refuses: Exception status, no entity, and the localized invalid-licence message.
    /// No key, licence text, UID or date changes that.
    /// </summary>
    public static LicenseInfo ParseLicenseFromBASE64String(Dictionary<Type, byte[]> publicKeys, string base64,
        string licenseUid, IStringLocalizer? localizer) => new()
    {
        Status = LicenseStatus.Exception,
        ValidationMsg = localizer?["InvalidLicenseMessage"] ?? "The licence cannot be verified."
    };
}

/// <summary>
/// Thrown when a licence file's password is wrong or missing.
/// </summary>
public class PasswordException(string? message = null) : Exception(message);

public static class LicenseFileReader
{
    /// <summary>
    /// Stand-in for the library's licence-file reader: it cannot check a signature, so it reads no
    /// file and always throws.
    /// </summary>
    public static dynamic DeserializeLicenseFile(this string licenseText) =>
        throw new InvalidDataException("The licence file cannot be verified.");
}
