using WelveLia.AI.Models.Ocel;
using System.Security.Cryptography;
using System.Text;

namespace WelveLia.AI.Services.Graph;

/// <summary>
/// Canonical, order-independent fingerprint of an object-type configuration.
/// SHA-256 over <c>TypeName</c>+<c>IdExtractionJson</c> only — other edits (label, icon, color)
/// do not count as "the config changed".
/// </summary>
public static class ObjectTypeConfigFingerprint
{
    /// <summary>
    /// Control characters mark field and entry boundaries, so "ab"+"c" and "a"+"bc" hash
    /// differently.
    /// </summary>
    private const char FieldSeparator = '\u0001';
    private const char EntrySeparator = '\u0002';

    public static string Compute(IEnumerable<ObjectTypeDefinition> definitions)
    {
        var builder = new StringBuilder();

        // Ordinal sorting makes the hash independent of input order and host culture, and sorting
        // on the JSON as well orders entries that share a type name.
        foreach (var definition in definitions
                     .OrderBy(definition => definition.TypeName, StringComparer.Ordinal)
                     .ThenBy(definition => definition.IdExtractionJson, StringComparer.Ordinal))
        {
            builder
                .Append(definition.TypeName)
                .Append(FieldSeparator)
                .Append(definition.IdExtractionJson)
                .Append(EntrySeparator);
        }

        var bytes = Encoding.UTF8.GetBytes(builder.ToString());
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
