using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Persistence;
using WelveLia.AI.Services.Audit;
using WelveLia.AI.Services.Graph;
using WelveLia.Infrastructure.Ai.BiExports;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.BusinessProcesses;

/// <summary>
/// Removes a business process with its data: the BI tables of its export (a lock held by a BI reader
/// surfaces as PostgreSQL 55P03), its OCEL log, then the process row with the rows that depend on it.
/// </summary>
public class BusinessProcessPurgeService(AiDbContext db, IOcelEventStore ocelEventStore, BiExportTablePublisher biTables,
    IBusinessActivityAudit audit) : IBusinessProcessPurgeService
{
    public async Task<bool> PurgeAsync(Guid businessProcessId, UserDto actor, CancellationToken cancellationToken)
    {
        var name = await db.BusinessProcesses.Where(process => process.Id == businessProcessId)
            .Select(process => process.Name).FirstOrDefaultAsync(cancellationToken);
        if (name is null)
            return false;

        var exportNumber = await db.BiExports.Where(export => export.BusinessProcessId == businessProcessId)
            .Select(export => (long?)export.Number).FirstOrDefaultAsync(cancellationToken);
        if (exportNumber is { } number)
            await biTables.DropAsync(number, cancellationToken);

        await ocelEventStore.DeleteByBusinessProcessAsync(businessProcessId, cancellationToken);
        // the rows whose foreign key restricts the process row's delete go first
        await db.DiscoveryPipelineRuns.Where(run => run.BusinessProcessId == businessProcessId).ExecuteDeleteAsync(cancellationToken);
        await db.ObjectTypeDefinitions.Where(type => type.BusinessProcessId == businessProcessId).ExecuteDeleteAsync(cancellationToken);
        await db.InsightSuppressionRules.Where(rule => rule.BusinessProcessId == businessProcessId).ExecuteDeleteAsync(cancellationToken);
        await db.NotificationChannels.Where(channel => channel.BusinessProcessId == businessProcessId).ExecuteDeleteAsync(cancellationToken);
        await db.PigDirectives.Where(directive => directive.BusinessProcessId == businessProcessId).ExecuteDeleteAsync(cancellationToken);
        await db.PigDriftReports.Where(report => report.BusinessProcessId == businessProcessId).ExecuteDeleteAsync(cancellationToken);
        await db.BusinessProcesses.Where(process => process.Id == businessProcessId).ExecuteDeleteAsync(cancellationToken);
        await audit.RecordAsync(BusinessAuditEvent.ProcessDeleted(businessProcessId, name, actor.Id), cancellationToken);
        return true;
    }
}
