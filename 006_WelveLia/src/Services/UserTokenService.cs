/*
 * Stores the access and refresh token pairs issued to users in the UserTokens table, and blocks a
 * user's earlier tokens and their sessions whenever a new pair is stored. Other methods purge old
 * or blocked rows, report whether a user or a refresh token is still active, and delete scheduled
 * Hangfire jobs for refresh token expiry while blocking the affected users' tokens at once. Bulk
 * updates and deletes go straight to the database, bypassing the change tracker.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity;

using Npgsql;

namespace WelveLia.Services;

public class UserTokenService : IUserTokenService
{
    /// <summary>
    /// Scheduled Hangfire jobs are matched against this method name.
    /// </summary>
    private const string TOKEN_EXPIRED_METHOD_NAME = "AddSecurityAuditWhenRefreshTokenExpires";
    private readonly PSDatabaseContext _dbContext;
    private readonly ILogger<UserTokenService> _logger;
    private readonly IDateTimeProvider _timeProvider;

    public UserTokenService(PSDatabaseContext dbContext, ILogger<UserTokenService> logger, IDateTimeProvider timeProvider)
    {
        _dbContext = dbContext;
        _logger = logger;
        _timeProvider = timeProvider;
    }

    public async Task AddNewUserTokenAsync(
        string userId,
        string accessToken,
        string refreshToken,
        AuthenticationType authenticationType,
        CancellationToken cancellationToken = default)
    {
        // Finding the same active pair already stored means this is a repeat call. Returning early
        // stops BlockActiveTokensAsync from blocking the very pair being saved.
        if (await _dbContext.UserTokens.AnyAsync(w => w.UserId == userId && w.AccessToken == accessToken && w.RefreshToken == refreshToken && !w.IsBlocked, cancellationToken))
        {
            _logger.LogInformation("Current access token is already saved");
            return;
        }
        // Runs as statements of its own before the insert, so the user's earlier tokens stay blocked
        // even if the insert below fails.
        await BlockActiveTokensAsync(userId, cancellationToken);
        // EntryDate drives the 30-day cutoff in ClearUserTokensAsync.
        var userToken = new UserToken
        {
            UserId = userId,
            EntryDate = _timeProvider.UtcNow,
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            AuthenticationType = authenticationType
        };
        _dbContext.Add(userToken);
        try
        {
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException dbUpdateException)
        {
            // A PostgreSQL unique violation is handled like the duplicate found above: it is
            // logged and ignored. Every other database error propagates.
            if (dbUpdateException.InnerException is PostgresException postgresException)
            {
                if (postgresException.SqlState == PostgresErrorCodes.UniqueViolation)
                {
                    _logger.LogInformation("Current access token is already saved");
                    return;
                }
                throw;
            }
            else
            {
                throw;
            }
        }
    }

    public async Task ClearUserTokensAsync(CancellationToken cancellationToken)
    {
        // Deletes every blocked token, whatever its age, and every token older than 30 days. If
        // now is day 40, active tokens entered before day 10 are deleted too.
        var dateThreshold = _timeProvider.UtcNow.AddDays(-30);
        var count = await _dbContext
            .UserTokens
            .Where(w => w.EntryDate < dateThreshold || w.IsBlocked)
            .ExecuteDeleteAsync(cancellationToken);
        _logger.LogInformation("UsersService.ClearUserTokensAsync job: Removed {I} old and blocked tokens", count);
    }

    public async Task BlockActiveTokensAsync(string userId, CancellationToken cancellationToken)
    {
        // The update below skips the change tracker and so UserSessionsInterceptor: the sessions
        // of these tokens are closed here as the interceptor closes them.
        await _dbContext
            .UserSessions
            .Where(s => !s.IsBlocked && s.UserToken!.UserId == userId && !s.UserToken.IsBlocked)
            .ExecuteUpdateAsync(
                s => s.SetProperty(x => x.IsBlocked, true).SetProperty(x => x.CompletedAt, _timeProvider.UtcNow),
                cancellationToken);
        // Tokens are blocked after their sessions because the session filter needs
        // !UserToken.IsBlocked. In the reverse order, the session update would match nothing.
        await _dbContext
            .UserTokens
            .Where(w => w.UserId == userId && !w.IsBlocked)
            .ExecuteUpdateAsync(
                s => s.SetProperty(x => x.IsBlocked, true),
                cancellationToken);
    }

    /// <summary>
    /// Any unblocked token counts, regardless of its age.
    /// </summary>
    public Task<bool> HasActiveTokensAsync(string userId, CancellationToken cancellationToken) =>
        _dbContext
            .UserTokens
            .AnyAsync(w => w.UserId == userId && !w.IsBlocked, cancellationToken);

    public async Task ClearScheduledJobsWithExpiredTokensAsync(CancellationToken cancellationToken)
    {
        var monitoringApi = Hangfire.JobStorage.Current.GetMonitoringApi();
        // Reads every scheduled job in one page from the global job storage and drops entries
        // whose Job is null.
        var scheduledJobs = monitoringApi.ScheduledJobs(0, int.MaxValue)
                                         .Where(x => x.Value.Job is not null);
        // Получаем только задания, в которых установлено расписание отзыва блокировки аккаунтов
        var expiredTokenScheduledJobs = scheduledJobs.Where(job => job.Value?.Job?.Method?.Name == TOKEN_EXPIRED_METHOD_NAME);
        foreach (var (jobId, scheduledJobDto) in expiredTokenScheduledJobs)
        {
            // The job is deleted first so it cannot fire later. When its first argument is an
            // ApplicationUser, that user's tokens and sessions are blocked immediately.
            Hangfire.BackgroundJob.Delete(jobId);

            if (scheduledJobDto.Job.Args[0] is ApplicationUser user)
            {
                await BlockActiveTokensAsync(user.Id, cancellationToken);
            }
        }
    }

    /// <summary>
    /// A read-only lookup that returns the token whether or not it is blocked, or null when the
    /// refresh token is unknown.
    /// </summary>
    public async Task<UserToken?> GetUserTokenByRefreshToken(string refreshToken, CancellationToken cancellationToken = default)
    {
        var userToken = await _dbContext
            .UserTokens
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.RefreshToken == refreshToken, cancellationToken);

        return userToken;
    }
    
    public async Task<bool> IsRefreshTokenBlockedAsync(string refreshToken, CancellationToken cToken)
    {
        var userToken = await _dbContext
            .UserTokens
            .FirstOrDefaultAsync(x => x.RefreshToken == refreshToken, cToken);
        // An unknown refresh token is reported as blocked as well.
        return userToken == null || userToken.IsBlocked;
    }
}
