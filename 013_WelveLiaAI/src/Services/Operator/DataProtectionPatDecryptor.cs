using Microsoft.AspNetCore.DataProtection;

namespace WelveLia.AI.Services.Operator;

/// <summary>
/// ASP.NET Core <see cref="IDataProtectionProvider"/>-backed implementation. It can only decrypt
/// tokens protected with the same Data Protection key ring and the "OperatorPat" purpose.
/// </summary>
public sealed class DataProtectionPatDecryptor : IPatDecryptor
{
    private readonly IDataProtector _protector;

    public DataProtectionPatDecryptor(IDataProtectionProvider provider)
    {
        // Must match the purpose used when protecting, or Unprotect fails.
        _protector = provider.CreateProtector("OperatorPat");
    }

    /// <summary>
    /// Throws CryptographicException on tampered payloads or on keys missing from the ring.
    /// </summary>
    public string Decrypt(string encryptedPat) => _protector.Unprotect(encryptedPat);
}
