/*
 * Audits changes to application user entities on the asynchronous save path only; synchronous
 * SaveChanges is not overridden here and passes through without auditing. SavingChangesAsync reads
 * the current user's name, snapshots the tracked ApplicationUser entries that are added, deleted
 * or modified, maps each state to a change type and asks CreateAuditLog for a UsersAuditLog. Each
 * log is added to the context being saved, so it is written in that same save. An entry with no
 * recordable change yields no row, and the elapsed scan time is logged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Infrastructure.Identity;

namespace WelveLia.Infrastructure.Persistence.Interceptors
{
    public class AuditSaveChangesInterceptor : SaveChangesInterceptor
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<AuditSaveChangesInterceptor> _logger;

        public AuditSaveChangesInterceptor(IHttpContextAccessor httpContextAccessor, ILogger<AuditSaveChangesInterceptor> logger)
        {
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
            InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            var dbContext = eventData.Context;

            // With no context there is nothing to audit; the base hook is awaited and the save
            // goes ahead.
            if (dbContext == null)
                return await base.SavingChangesAsync(eventData, result, cancellationToken);

            var stopwatch = Stopwatch.StartNew();

            // Получаем имя текущего пользователя
            var username = _httpContextAccessor?.HttpContext?.User?.Identity?.Name;

            // ToList fixes the set of user entries before audit rows are added to the same context
            // inside the loop.
            var changeTrackingEntries = dbContext.ChangeTracker.Entries<ApplicationUser>().ToList();
            foreach (var entry in changeTrackingEntries)
            {
                if (entry.State is EntityState.Added or EntityState.Deleted or EntityState.Modified)
                {
                    var changeType = MapEntityStateToChangeType(entry.State);
                    // Создаём и добавляем запись аудита
                    var auditLog = CreateAuditLog(entry, username, changeType);
                    if (auditLog is not null)
                        dbContext.Set<UsersAuditLog>().Add(auditLog);
                }
            }
            stopwatch.Stop();

            _logger.LogInformation("Время выполнения запроса (interceptor SavingChangesAsync) - [{ElapsedMilliseconds}] мс", stopwatch.ElapsedMilliseconds);

            // The base result is returned unchanged, so adding audit rows does not alter the
            // outcome of the save.
            return await base.SavingChangesAsync(eventData, result, cancellationToken);
        }

        /// <summary>
        /// Only the three states the caller checks for are mapped; Unchanged or Detached would
        /// throw.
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


        /// <summary>
        /// Each auditable property appends a bracketed fragment and increments changedRows: inserts
        /// show the current value, deletes show the original, and updates show both. Updates use
        /// the static Equals, so a null current value compares without throwing, but a change whose
        /// original is null is still not recorded. For example, original "x" and current null gives
        /// "Name [P] Origin [x] Current [] ".
        /// </summary>
        private static UsersAuditLog CreateAuditLog(EntityEntry<ApplicationUser> entry, string username, 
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
                            changes.AppendFormat("Name [{0}] Current [{1}] ", prop.Metadata.Name, prop.CurrentValue);
                            changedRows++;
                            break;
                        case EntityFrameworkCore.Triggered.ChangeType.Delete:
                            changes.AppendFormat("Name [{0}] Origin [{1}] ", prop.Metadata.Name, prop.OriginalValue);
                            changedRows++;
                            break;
                        case EntityFrameworkCore.Triggered.ChangeType.Update:
                            if (prop.OriginalValue != null && !Equals(prop.OriginalValue, prop.CurrentValue))
                            {
                                changes.AppendFormat("Name [{0}] Origin [{1}] Current [{2}] ", prop.Metadata.Name, prop.OriginalValue, prop.CurrentValue);
                                changedRows++;
                            }
                            break;
                    }

                }
                // Both primary-key and id-key properties set changeId, taken as text in a
                // null-safe way; the last matching property in iteration order wins.
                if (prop.Metadata.IsPrimaryKey() || prop.IsEntityIdKey())
                {
                    changeId = prop.CurrentValue?.ToString();
                }
            }

            // Если ни одного поля, требующего аудита, не изменилось, пропускаем запись.
            if (changedRows == 0)
                return null;


            // The ?? fallback applies only when no property matched or every match had a null
            // value; it then reads the first primary-key property directly, and the timestamp is
            // taken in UTC.
            var auditTrail = new UsersAuditLog
            {
                ActionType = changeType.ToString(),
                EntityId = changeId ?? entry.Properties.First(p => p.Metadata.IsPrimaryKey()).CurrentValue.ToString(),
                EntityName = entry.Metadata.ClrType.Name,
                ModifiedBy = username,
                DateModified = DateTime.UtcNow,
                Changes = changes.ToString()
            };

            return auditTrail;
        }


    }
}
