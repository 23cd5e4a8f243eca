/*
 * Writes audit rows for changes to Identity user claims and user roles into the same context being
 * saved, so they are persisted by that same save. Before each save, SavingChanges reads the
 * current user's name from the HTTP context and walks the tracked claim and role entries that are
 * added, deleted or modified. It maps each state to a change type and asks CreateLog to build a
 * UsersAuditLog from the entry's auditable properties; an entry with no recordable change produces
 * no row. The async hook runs the same synchronous logic first, so both save paths are audited,
 * and the scan time is logged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Common.Services;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Core.Audit.Entities;

namespace WelveLia.Infrastructure.Persistence.Interceptors
{
    public class AuditIdentityUserInterceptor : SaveChangesInterceptor
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<AuditIdentityUserInterceptor> _logger;

        public AuditIdentityUserInterceptor(IHttpContextAccessor httpContextAccessor,
            ILogger<AuditIdentityUserInterceptor> logger)
        {
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Only Added, Deleted and Modified are mapped and any other state throws, which is why
        /// both loops check for those three states before calling here.
        /// </summary>
        private static EntityFrameworkCore.Triggered.ChangeType MapEntityStateToChangeType(EntityState state)
        {
            return state switch
            {
                EntityState.Added => EntityFrameworkCore.Triggered.ChangeType.Insert,
                EntityState.Deleted => EntityFrameworkCore.Triggered.ChangeType.Delete,
                EntityState.Modified => EntityFrameworkCore.Triggered.ChangeType.Update,
                _ => throw new ArgumentOutOfRangeException(nameof(state), $"Неизвестное состояние {state}")
            };
        }

        public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
        {
            var dbContext = eventData.Context;

            if (dbContext == null)
                return base.SavingChanges(eventData, result);

            // Получаем имя текущего пользователя
            var username = _httpContextAccessor?.HttpContext?.User?.Identity?.Name;
            var stopwatch = Stopwatch.StartNew();

            // Аудит для UserClaim
            var claimEntries = dbContext.ChangeTracker.Entries<IdentityUserClaim<string>>().ToList();
            // The entries are copied into a list before the loop, so the set being walked is fixed
            // before new UsersAuditLog entities are added to the same context.
            foreach (var entry in claimEntries)
            {
                if (entry.State is EntityState.Added or EntityState.Deleted or EntityState.Modified)
                {
                    var changeType = MapEntityStateToChangeType(entry.State);
                    var auditLog = CreateLog(entry, username, changeType);
                    if (auditLog is not null)
                        dbContext.Set<UsersAuditLog>().Add(auditLog);
                }
            }

            // Аудит для UserRole
            var roleEntries = dbContext.ChangeTracker.Entries<IdentityUserRole<string>>().ToList();
            foreach (var entry in roleEntries)
            {
                if (entry.State is EntityState.Added or EntityState.Deleted or EntityState.Modified)
                {
                    var changeType = MapEntityStateToChangeType(entry.State);
                    var auditLog = CreateLog(entry, username, changeType);
                    if (auditLog is not null)
                        dbContext.Set<UsersAuditLog>().Add(auditLog);
                }
            }

            stopwatch.Stop();
            _logger.LogInformation("Время выполнения запроса AuditIdentityUserInterceptor.SavingChanges - [{ElapsedMilliseconds}] мс", stopwatch.ElapsedMilliseconds);
            return base.SavingChanges(eventData, result);
        }

        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
            InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            // The synchronous hook does the auditing; the base async hook then supplies the result
            // passed on to Entity Framework.
            SavingChanges(eventData, result);
            return base.SavingChangesAsync(eventData, result, cancellationToken);
        }

        /// <summary>
        /// Builds one log entry from an entity's properties. Each auditable property appends a
        /// bracketed fragment and increments changedRows: inserts record the current value, deletes
        /// record the original value, and updates record both, but only when the original is not
        /// null and differs from the current value. A change from null to a value is therefore not
        /// logged. For example, updating a property P from "a" to "b" appends "Name [P] Origin [a]
        /// Current [b] ".
        /// </summary>
        public static UsersAuditLog CreateLog(EntityEntry entry, string username, 
            EntityFrameworkCore.Triggered.ChangeType changeType)
        {
            int changedRows = 0;
            string changeId = null;
            var changes = new StringBuilder();
            foreach (var prop in entry.Properties)
            {
                if (prop.IsAuditable())
                {
                    switch (changeType)
                    {
                        case EntityFrameworkCore.Triggered.ChangeType.Insert:
                            changes.Append($"Name [{prop.Metadata.Name}] Current [{prop.CurrentValue}] ");
                            changedRows += 1;
                            break;
                        case EntityFrameworkCore.Triggered.ChangeType.Delete:
                            changes.Append($"Name [{prop.Metadata.Name}] Origin [{prop.OriginalValue}] ");
                            changedRows += 1;
                            break;
                        case EntityFrameworkCore.Triggered.ChangeType.Update:
                            if (prop.OriginalValue != null && !prop.OriginalValue.Equals(prop.CurrentValue))
                            {
                                changes.Append($"Name [{prop.Metadata.Name}] Origin [{prop.OriginalValue}] Current [{prop.CurrentValue}] ");
                                changedRows += 1;
                            }
                            break;
                    }

                }
                // The value is cast to string, so a property matched here must hold a string or
                // null; if several properties match, the last one wins.
                if (prop.IsEntityIdKey())
                {
                    changeId = (string)prop.CurrentValue;
                }
            }

            // Если ни одного поля, требующего аудита, не изменилось, пропускаем запись.
            if (changedRows == 0)
                return null;

            // When no property supplied an id, EntityId falls back to the first primary-key
            // property, so for a composite key only one part is stored; the timestamp is taken in
            // UTC.
            var auditTrail = new UsersAuditLog
            {
                ActionType = changeType.ToString(),
                EntityId = changeId == null ? entry.Properties.First(p => p.Metadata.IsPrimaryKey()).CurrentValue.ToString() : changeId,
                EntityName = entry.Metadata.ClrType.Name,
                ModifiedBy = username,
                DateModified = DateTime.UtcNow,
                Changes = changes.ToString()

            };
            return auditTrail;
        }

    }
}
