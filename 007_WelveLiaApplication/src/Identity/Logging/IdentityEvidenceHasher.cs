using System.Security.Cryptography;
using System.Text;

namespace WelveLia.Application.Identity.Logging;

/// <summary>
/// Deterministic, non-reversible hash of a PII string for log evidence. Pure static
/// stateless; keeps Application PII guardrail clean (only hashes leave this type).
/// </summary>
public static class IdentityEvidenceHasher
{
    private const int HashHexLength = 12;

    public static string Hash(string value)
    {
        // Null hashes like empty. Trimming and invariant lowercasing make " ABC " and "abc" give
        // the same hash.
        var canonical = (value ?? string.Empty).Trim().ToLowerInvariant();
        var bytes = Encoding.UTF8.GetBytes(canonical);
        var hash = SHA256.HashData(bytes);
        // Keeps the first 12 of the 64 hex characters (48 bits) of the digest, in lowercase.
        return Convert.ToHexString(hash)[..HashHexLength].ToLowerInvariant();
    }
}
