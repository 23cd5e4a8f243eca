/*
 * Keeps personal access tokens and their cache in step with user changes that pass through Entity
 * Framework saves. Before a save, users who are being deleted or switched to inactive have all
 * their tokens set to revoked by a direct database update, and each deactivated user gets a
 * security audit entry. In the same pre-save step, the ids of users whose UserName changed or
 * whose role links were added, modified or removed are stored against the context. After the save
 * completes, those ids are taken out and their token caches are invalidated in parallel, at most
 * ten at a time. Synchronous saves run the asynchronous paths and block until they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Identity;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Audit;

namespace WelveLia.Infrastructure.Persistence.Interceptors;

/// <summary>
/// Services are resolved from the provider at call time, not in the constructor, so each save uses
/// whatever the provider returns at that moment.
/// </summary>
internal sealed class PatInvalidationInterceptor
    : SaveChangesInterceptor
{
    // ---------------------------------
    // FIELDS
    // ---------------------------------

    private IServiceProvider _serviceProvider;

    // User ids whose token cache is invalidated once the save of the keyed context has completed.
    private readonly ConditionalWeakTable<DbContext, string[]> _pendingCacheInvalidations = new();

    // ---------------------
    // CONSTANTS
    // ---------------------

    private static readonly string[] TrackingProps = ["UserName"];
    /// <summary>
    /// Only a change of this flag to true triggers revocation; a change from true back to false
    /// does not.
    /// </summary>
    private const string InactiveProp = "Inactive";

    /// <summary>
    /// Caps how many cache invalidations run at once; with 25 affected users, 10 start and the
    /// other 15 wait for a free slot.
    /// </summary>
    private const int ConcurrencyLimit = 10;

    // -----------------------------
    // CONSTUCTORS
    // -----------------------------

    public PatInvalidationInterceptor(
        IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    // -----------------------------
    // PUBLIC METHODS
    // -----------------------------
    
    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result)
    {
        // The synchronous save runs the same asynchronous logic and blocks the calling thread
        // until it finishes.
        return SavingChangesAsync(eventData, result)
            .GetAwaiter()
            .GetResult();
    }

    // -----------------------------
    // OVERRIDE METHODS
    // -----------------------------

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        var context = eventData.Context;

        if (context is null)
            return result;

        // Token revocation runs first because it reads the tracker for deleted or deactivated
        // users and updates the database before the tracked changes are written.
        await RevokeTokens(context, cancellationToken);
        // This step only records ids against the context; the cache itself is cleared in
        // SavedChangesAsync.
        InvalidateCache(context.ChangeTracker);

        return result;
    }

    public override int SavedChanges(
        SaveChangesCompletedEventData eventData,
        int result)
    {
        return SavedChangesAsync(eventData, result)
            .GetAwaiter()
            .GetResult();
    }

    public override async ValueTask<int> SavedChangesAsync(
        SaveChangesCompletedEventData eventData,
        int result,
        CancellationToken cancellationToken = default)
    {
        var context = eventData.Context;

        // The entry is removed as it is read, so each recorded set is invalidated once. If the
        // save fails, SavedChangesAsync is not reached and the next save on the same context
        // replaces the entry.
        if (context is not null && _pendingCacheInvalidations.TryGetValue(context, out var userIds))
        {
            _pendingCacheInvalidations.Remove(context);

            // An empty array is recorded when nothing relevant changed, and it is skipped here.
            if (userIds.Length > 0)
                await InvalidateCache(userIds, cancellationToken);
        }

        return result;
    }

    // -----------------------------
    // PRIVATE METHODS
    // -----------------------------

    private async Task RevokeTokens(
        DbContext context,
        CancellationToken cancellationToken)
    {
        var deletedUsers = context.ChangeTracker
            .Entries<ApplicationUser>()
            .Where(e => e.State == EntityState.Deleted)
            .Select(e => e.Entity)
            .ToArray();

        // A user counts as deactivated only when its modified property set includes Inactive with
        // a current value of true.
        var users = context.ChangeTracker
            .Entries<ApplicationUser>()
            .Where(e => e.State == EntityState.Modified)
            .Where(
                e => e.Properties.Any(
                    prop =>
                    {
                        if (prop is null) 
                            return false;

                        if (!prop.IsModified) 
                            return false;
                        
                        var value = prop.CurrentValue;
                        
                        if (value is not bool boolValue) 
                            return false;

                        if (!boolValue)
                            return false;

                        if (prop.Metadata is null)
                            return false;

                        return prop.Metadata.Name == InactiveProp;
                    }
                )
            )
            .Select(e => e.Entity)
            .ToArray();

        // Union removes duplicates, so a deleted user [a] and deactivated users [a, b] give [a,
        // b].
        var targetUserIds = deletedUsers
            .Select(user => user.Id)
            .Union(users.Select(user => user.Id))
            .ToArray();

        if (targetUserIds.Length == 0)
            return;

        // ExecuteUpdateAsync writes straight to the database without loading tokens, so every
        // token of each target user becomes Revoked whatever its current status.
        await context
            .Set<PersonalAccessToken>()
            .Where(
                pat => 
                    targetUserIds.Contains(pat.UserId)
            )
            .ExecuteUpdateAsync(
                calls => 
                    calls.SetProperty(
                        pat => 
                            pat.Status, 
                        PersonalAccessTokenStatus.Revoked
                    ),
                cancellationToken
            );

        var auditService  = _serviceProvider.GetRequiredService<ISecurityAuditService>();

        // Only deactivated users are audited here; a missing user name is passed as an empty name.
        foreach(var user in users)
        {
            await auditService.LogUserSessionTokenRevokedAsync(user.Id, user.UserName ?? "");
        }
    }

    private void InvalidateCache(
        ChangeTracker changeTracker)
    {
        // Only changes to the properties in TrackingProps, currently UserName, mark a user for
        // cache invalidation.
        var usersModified = changeTracker
            .Entries<ApplicationUser>()
            .Where(e => e.State == EntityState.Modified)
            .Where(
                e => e.Properties.Any(
                    prop =>
                        prop.IsModified && TrackingProps.Contains(prop.Metadata.Name)
                )
            )
            .Select(e => e.Entity.Id);

        // Adding, removing or changing a role link for a user also requires that user's cached
        // token data to be refreshed.
        var userRolesChanged = changeTracker
            .Entries<IdentityUserRole<string>>()
            .Where(
                e => e.State is EntityState.Deleted or EntityState.Added or EntityState.Modified
            )
            .Select(e => e.Entity.UserId);

        var targetUserIds = usersModified
            .Union(userRolesChanged)
            .ToArray();

        // The ids are invalidated after the save completes, so a refill cannot read uncommitted
        // values.
        _pendingCacheInvalidations.AddOrUpdate(changeTracker.Context, targetUserIds);
    }

    private Task InvalidateCache(
        IEnumerable<string> userIds,
        CancellationToken cancellationToken)
    {
        // A new semaphore is created on each call, so the limit applies within one batch and not
        // across concurrent saves.
        var concurrencyLimiter = new SemaphoreSlim(ConcurrencyLimit, ConcurrencyLimit);

        var tokenProvider = _serviceProvider.GetRequiredService<IPersonalAccessTokenProvider>();

        var tasks = userIds.Select(
            async userId =>
            {
                await concurrencyLimiter.WaitAsync(cancellationToken);
                try
                {
                    await tokenProvider.InvalidateCacheByUser(
                        new Guid(userId), 
                        cancellationToken
                    );
                }
                finally
                {
                    concurrencyLimiter.Release();
                }
            }
        );

        // The returned task completes when every invalidation has finished and faults if any of
        // them throws.
        return Task.WhenAll(tasks);
    }
}

/// <summary>
/// Writes an info-level security log entry with the System subject and a payload of the user's id
/// and name.
/// </summary>
internal static class PatRevocationAudit
{
    /// <summary>Records that a deactivated user's personal access tokens were revoked.</summary>
    public static Task LogUserSessionTokenRevokedAsync(this ISecurityAuditService audit, string userId, string userName) =>
        audit.LogInfo(new WelveLia.Models.Audit.SecurityLogArguments<WelveLia.Domain.Core.Audit.Enums.SecurityLoggableAction>
        {
            Action = WelveLia.Domain.Core.Audit.Enums.SecurityLoggableAction.PersonalAccessTokensRevoked,
            ActionResult = WelveLia.Domain.Core.Audit.Enums.AuditOperationResult.Success,
            Subject = WelveLia.Models.Enums.AuditSubject.System,
            Payload = new { UserId = userId, UserName = userName }
        });
}
