using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;

namespace WelveLia.Services.Interfaces.Telemetry;

/// <summary>
/// LogVersion writes or updates the current version, so calling it on every start does not add
/// duplicates.
/// </summary>
public interface IVersionsLogService : IScopedService
{
    /// <summary>
    /// Writes or updates the current version in the version log table.
    /// </summary>
    Task LogVersion(CancellationToken token);

    /// <summary>
    /// Returns a list of all versions from the version log table.
    /// </summary>
    Task<VersionLog[]> GetVersionLogs(CancellationToken token);
}
