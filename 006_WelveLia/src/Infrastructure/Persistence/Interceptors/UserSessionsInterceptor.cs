/*
 * Ties user sessions to the lifecycle of user tokens during Entity Framework saves. Before each
 * save, each newly added token that has a user id gets a session built by the session factory.
 * Sessions linked to tokens that are being deleted while not blocked, or whose IsBlocked flag is
 * being set to true, are marked blocked and stamped with the current UTC time by a direct database
 * update. Session creation runs before termination, and synchronous saves block on the
 * asynchronous path.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Services.Interfaces.Core.Identity;

namespace WelveLia.Infrastructure.Persistence.Interceptors;

internal sealed class UserSessionsInterceptor
    : SaveChangesInterceptor
{
    // ---------------------------------
    // FIELDS
    // ---------------------------------

    private IServiceProvider _serviceProvider;

    // ---------------------
    // CONSTANTS
    // ---------------------

    private const string IsBlockedProp = "IsBlocked";

    // -----------------------------
    // CONSTUCTORS
    // -----------------------------

    public UserSessionsInterceptor(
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
        // The synchronous save blocks the calling thread until the asynchronous session work
        // completes.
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

        CreateSessions(context);
        await TerminateSessions(context, cancellationToken);
        
		return result;
    }

    // -----------------------------
    // PRIVATE METHODS
    // -----------------------------
    
    private void CreateSessions(DbContext context)
    {
        var sessionsFactory = _serviceProvider
            .GetRequiredService<IUserSessionFactory>();

        var tokens = context.ChangeTracker
            .Entries<UserToken>()
            .Where(e => e.State == EntityState.Added)
            .Where(e => e.Entity.UserId is not null)
            .Select(e => e.Entity);

        // The new session is attached through the token's navigation, so it is written in the same
        // save as the token.
        foreach (var token in tokens)
        {
            token.UserSession = sessionsFactory.Create(token);
        }
    }

    private async Task TerminateSessions(DbContext context, CancellationToken cancelToken)
    {
        var dateTimeProvider = _serviceProvider
            .GetRequiredService<IDateTimeProvider>();

        var currentDateTime = dateTimeProvider.UtcNow;

        // A token that is deleted while already blocked is skipped, because its sessions were
        // closed when it was blocked.
        var tokensDeleted = context.ChangeTracker
            .Entries<UserToken>()
            .Where(e => e.State == EntityState.Deleted)
            .Where(e => !e.Entity.IsBlocked)
            .Select(e => e.Entity);
        
        // A modified token qualifies only when IsBlocked is among its modified properties and its
        // current value is true; unblocking is ignored.
        var tokensModified = context.ChangeTracker
            .Entries<UserToken>()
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

                        return prop.Metadata.Name == IsBlockedProp;
                    }
                )
            )
            .Select(e => e.Entity);

        // UnionBy keeps one entry per token id, so a token that is both deleted and modified
        // appears once. The sequence stays lazy and is read when the update query is built.
        var targetTokenIds = tokensDeleted
            .UnionBy(tokensModified, token => token.Id)
            .Select(token => token.Id);

        // Sessions that are already blocked are excluded, so they keep their original CompletedAt.
        // The update goes straight to the database, so tracked session instances keep their old
        // values. If no token ids qualify, the query matches no rows.
        await context.Set<UserSession>()
            .Where(session => !session.IsBlocked)
            .Where(session => session.UserTokenId.HasValue)
            .Where(session => targetTokenIds.Contains(session.UserTokenId!.Value))
            .ExecuteUpdateAsync(
                builder => builder
                    .SetProperty(s => s.IsBlocked, true)
                    .SetProperty(s => s.CompletedAt, currentDateTime),
                cancelToken
            );
    }
}
