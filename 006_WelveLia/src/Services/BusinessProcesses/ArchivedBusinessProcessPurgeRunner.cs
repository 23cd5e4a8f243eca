using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.BusinessProcesses;

/// <summary>
/// Purges the business processes that the RemoveBusinessProcessArchive migration queued in
/// ai."ArchivedBusinessProcessPurgeQueue" (created only when archived rows existed), one at a time as
/// the system administrator, and drops the queue once it is empty. A failure leaves the rest queued.
/// </summary>
public class ArchivedBusinessProcessPurgeRunner(
    AiDbContext db, IBusinessProcessPurgeService purgeService, ILogger<ArchivedBusinessProcessPurgeRunner> logger)
{
    public async Task RunAsync(CancellationToken token)
    {
        var queued = await db.Database
            .SqlQuery<bool>($"SELECT to_regclass('ai.\"ArchivedBusinessProcessPurgeQueue\"') IS NOT NULL AS \"Value\"")
            .SingleAsync(token);
        if (!queued) return;

        var ids = await db.Database
            .SqlQuery<Guid>($"SELECT \"BusinessProcessId\" AS \"Value\" FROM ai.\"ArchivedBusinessProcessPurgeQueue\"")
            .ToListAsync(token);
        var actor = UserDto.CreateAdminUser(Guid.Empty);
        foreach (var id in ids)
        {
            await purgeService.PurgeAsync(id, actor, token);
            await db.Database.ExecuteSqlAsync(
                $"DELETE FROM ai.\"ArchivedBusinessProcessPurgeQueue\" WHERE \"BusinessProcessId\" = {id}", token);
        }

        await db.Database.ExecuteSqlRawAsync("DROP TABLE ai.\"ArchivedBusinessProcessPurgeQueue\"", token);
        logger.LogInformation("[ArchivedBusinessProcessPurge] {Count} archived business processes purged.", ids.Count);
    }
}
