using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace WelveLia.AI.Services.BiExports;

/// <summary>
/// Отпечаток состава источников выгрузки: детерминированный SHA-256 от упорядоченных по JobId
/// пар (jobId, completedAt). В фингерпринт входят только завершённые источники — дочитывание
/// строк Running-источника не меняет отпечаток.
/// </summary>
public static class BiExportFingerprint
{
    public static string Compute(IEnumerable<CompletedIngestionSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources, nameof(sources));

        // Sorting by JobId makes the hash independent of input order. Ticks are written with the
        // invariant culture, so the text is identical under any server culture. Each line reads
        // "<32 hex digits>:<ticks>".
        IEnumerable<string> canonical = sources.OrderBy(source => source.JobId)
            .Select(source => $"{source.JobId:N}:{source.CompletedAt.Ticks.ToString(CultureInfo.InvariantCulture)}");
        string input = string.Join('\n', canonical);

        // This is the lowercase hex of 32 bytes, so it is always 64 characters.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}

public sealed record CompletedIngestionSource(Guid JobId, DateTime CompletedAt);
