/*
 * Maps each Trail row, oldest DateTime first, to an AuditSecurityRecord for the shared batched
 * migration. It forms the action from the table name and change type, and takes severity from the
 * operation result text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Auditing;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using System.Linq.Expressions;
using WelveLia.Common.Extensions;

namespace WelveLia.Services.Audit.Migrations;

/// <summary>
/// Represents a background audit trails migration process with bulk insert strategy.
/// </summary>
public sealed class AuditTrailsMigration(IDateTimeProvider timeProvider, IDbContextFactory<AuditDbContext> factory, ILogger<AuditTrailsMigration> logger)
    : AuditMigration<Trail, AuditSecurityRecord>(timeProvider, factory, logger)
{
    /// <summary>
    /// Batches are paged in DateTime order.
    /// </summary>
    protected override Expression<Func<Trail, object>> SortSelector => record => record.DateTime;

    /// <summary>
    /// Action is "TableName.Type". Result texts other than Success, Denied or Failed give Info
    /// severity.
    /// </summary>
    protected override AuditSecurityRecord Migrate(Trail source) => new()
        {
            Action = $"{source.TableName}.{source.Type}",
            ActionResult = source.OperationResult.ParseOrDefault<AuditOperationResult>(),
            Resource = source.TableName,
            ResourceId = source.PrimaryKey,

            Severity = source.OperationResult switch
            {
                "Success" => ImportanceLevel.Info,
                "Denied" => ImportanceLevel.Warn,
                "Failed" => ImportanceLevel.Error,
                _ => ImportanceLevel.Info
            },

            TimeStamp = source.DateTime,

            UserName = source.UserName,
            UserId = source.UserId.ToString(),

            Message = source.Message
        };
}
