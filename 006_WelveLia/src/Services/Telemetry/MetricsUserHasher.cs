using System.Security.Cryptography;
using System.Text;
using WelveLia.Common.Interfaces;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Services.Interfaces.Telemetry;
namespace WelveLia.Services.Telemetry;
/// <summary>
/// Вычисление необратимого псевдонима пользователя: SHA-256 в шестнадцатеричном виде,
/// вычисленный над идентификатором пользователя и идентификатором клиента,
/// переданными побайтово. Это препятствует построению таблиц-радуг по идентификаторам.
/// </summary>
internal sealed class MetricsUserHasher : IMetricsUserHasher, ITransientService
{
    /// <inheritdoc />
    public string Hash(Guid userId, string clientId)
    {
        // The hashed input is 16 GUID bytes followed by the UTF-8 client id. For example, a
        // 36-character ASCII id gives 52 bytes.
        int clientIdByteCount = Encoding.UTF8.GetByteCount(clientId);
        Span<byte> input = stackalloc byte[16 + clientIdByteCount];
        // This uses the binary GUID layout, so the digest differs from hashing the GUID's text
        // form.
        userId.TryWriteBytes(input[..16]);
        Encoding.UTF8.GetBytes(clientId.AsSpan(), input[16..]);

        Span<byte> digest = stackalloc byte[32];
        SHA256.HashData(input, digest);
        // The 32-byte digest becomes 64 uppercase hex characters.
        return Convert.ToHexString(digest);
    }
}
