/*
 * Keeps a log of deployed application versions. A row is added when the running version differs
 * from the newest logged one, and the log is read back newest first.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
namespace WelveLia.Services.Telemetry;
internal sealed class VersionsLogService(TelemetryDbContext dataContext,
        IDateTimeProvider dateTimeProvider) : IVersionsLogService, IScopedService
{
    public async Task LogVersion(CancellationToken token)
    {
        string version = AppHelper.GetAppVersion();
        var lastLog = await dataContext.VersionLogs.AsNoTracking().OrderByDescending(log => log.DeployedAt).FirstOrDefaultAsync(token);
        // Only the newest row is compared, so going back to an earlier version adds a new row. An
        // empty log gives null, and a row is inserted.
        if (lastLog?.Version == version)
        {
            return;
        }
        var log = new VersionLog
        {
            Version = version,
            DeployedAt = dateTimeProvider.UtcNow
        };
        await dataContext.AddAsync(log, token);
        await dataContext.SaveChangesAsync(token);
    }
    public Task<VersionLog[]> GetVersionLogs(CancellationToken token)
        => dataContext.VersionLogs.AsNoTracking().OrderByDescending(log => log.DeployedAt).ToArrayAsync(token);
}
