/*
 * Hashes a user id together with a client id into a string.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Application.Common.Interfaces;

namespace WelveLia.Services.Interfaces.Telemetry;

public interface IMetricsUserHasher : ITransientService
{
    string Hash(Guid userId, string clientId);
}
