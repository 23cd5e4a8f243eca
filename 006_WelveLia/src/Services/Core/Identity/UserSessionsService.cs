/*
 * Reads user sessions joined with their users and projected to UserSessionDto, and ends single
 * sessions. The active list keeps unblocked sessions and the completed list keeps blocked ones
 * that have a completion time. Both lists run the same ApplyFilter pipeline of search, sorting and
 * per-key filters. Each then pages, counts and collects distinct filter values from that one
 * filtered query, so a single call makes five database round trips. TerminateSession locks one
 * session and blocks the owner's active tokens inside one transaction.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.DTOs.Core.Identity;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Requests;
using WelveLia.Services.Interfaces.Core.Identity;
using System.Linq.Expressions;
using WelveLia.Application.Interfaces.Core.Utilits;

namespace WelveLia.Services.Core.Identity;

internal sealed class UserSessionsService(IDateTimeProvider timeProvider,
                                          IUserTokenService tokenService,
                                          PSDatabaseContext databaseContext) : IUserSessionsService, IScopedService
{
    private IDateTimeProvider _timeProvider = timeProvider;
    private IUserTokenService _tokenService = tokenService;
    private PSDatabaseContext _dbContext = databaseContext;
    #region Filters

    /// <summary>
    /// These keys name request filters and sort columns, and also the keys of the response Filters
    /// dictionary; startedAt and completedAt are used only for filtering and sorting, not returned
    /// as filter data.
    /// </summary>
    private const string UsernameField = "username";
    private const string SessionIdField = "sessionId";
    private const string IpAddressField = "ipAddress";
    private const string StartedAtField = "startedAt";
    private const string CompletedAtField = "completedAt";

    #endregion Filters

    #region GetActiveSessions

    /// <summary>
    /// Gets a singular non-complete session for user.
    /// </summary>
    /// <param name="userId">
    /// User identifier.
    /// </param>
    /// <returns>
    /// Active session.
    /// </returns>
    public Task<UserSessionDto> GetUserActiveSession(string userId,
                                                     CancellationToken cancelToken)
    {
        // Only IsBlocked is checked here, not CompletedAt. The inner join drops sessions whose
        // user row does not exist, and ordering by StartedAt descending makes the newest unblocked
        // session come first.
        var query = _dbContext
            .UserSessions
            .Where(session => !session.IsBlocked)
            .Where(session => session.UserId == userId)
            .Join(_dbContext.Users,
                  session => session.UserId,
                  user => user.Id,
                  (session, user) => new
                  {
                      User = user,
                      Session = session
                  })
            .Select(obj => new UserSessionDto
            {
                SessionId = obj.Session.Id,
                UserId = obj.Session.UserId,
                Username = obj.User.UserName!,
                StartedAt = obj.Session.StartedAt,
                CompletedAt = obj.Session.CompletedAt,
                IpAddress = obj.Session.IpAddress,
                WebClient = obj.Session.WebClient,
                Device = obj.Session.Device
            })
            .OrderByDescending(session => session.StartedAt);

        // Resolves to null when the user has no unblocked session with a matching user row.
        return query.FirstOrDefaultAsync(cancelToken);
    }

    public async Task<UserSessionsResponse> GetActiveSessions(UserSessionsRequest request,
                                                              CancellationToken cancelToken)
    {
        // Active means not blocked, whether or not CompletedAt is set.
        var query = _dbContext.UserSessions.Where(sessions => !sessions.IsBlocked);
        var filtred = ApplyFilter(query, request);

        // Paging runs after filtering and sorting; for example Skip 20 and Take 10 return the 21st
        // to 30th matching rows.
        var items = await filtred
            .Skip(request.Pager.Skip)
            .Take(request.Pager.Take)
            .ToArrayAsync(cancelToken);

        // Counts the unpaged filtered query, so TotalCount is the number of all matches rather
        // than the page size.
        var count = await filtred.CountAsync(cancelToken);

        var response = new UserSessionsResponse
        {
            Data = items,
            TotalCount = count,
            Pager = request.Pager,
            SearchText = request.SearchText,
            SortColumn = request.SortColumn,
            SortDirection = request.SortDirection,
        };

        // Filter values come from the whole filtered set, not only the current page.
        response.Filters = await GetFiltersData(filtred, cancelToken);

        return response;
    }
    #endregion GetActiveSessions

    #region GetCompletedSessions

    public async Task<UserSessionsResponse> GetCompletedSessions(UserSessionsRequest request,
                                                                 CancellationToken cancelToken)
    {
        // Blocked sessions without a CompletedAt value match neither this query nor the active
        // one, so they appear in neither list.
        var query = _dbContext.UserSessions
            .Where(session => session.IsBlocked)
            .Where(session => session.CompletedAt.HasValue);
        var filtred = ApplyFilter(query, request);

        var items = await filtred
            .Skip(request.Pager.Skip)
            .Take(request.Pager.Take)
            .ToArrayAsync(cancelToken);

        var count = await filtred.CountAsync(cancelToken);

        var response = new UserSessionsResponse
        {
            Data = items,
            TotalCount = count,
            Pager = request.Pager,
            SearchText = request.SearchText,
            SortColumn = request.SortColumn,
            SortDirection = request.SortDirection,
        };

        response.Filters = await GetFiltersData(filtred, cancelToken);

        return response;
    }
    #endregion GetCompletedSessions

    #region TerminateSession

    public async Task TerminateSession(Guid sessionId,
                                       CancellationToken cancelToken)
    {
        // An unknown id ends the method quietly with nothing changed and no error.
        var session = await _dbContext.UserSessions
            .FirstOrDefaultAsync(session => session.Id == sessionId,
                                 cancelToken);

        if (session is null)
            return;

        // Runs as the transaction body; the transaction argument is not used. The session lock is
        // saved first, and then every active token of the session's user is blocked, not only the
        // tokens of this session.
        async Task SetExpired(IDbContextTransaction _,
                              CancellationToken token)
        {
            // Lock session
            session.Lock(_timeProvider.UtcNow);
            await _dbContext.SaveChangesAsync(token);

            // Block all user tokens
            await _tokenService.BlockActiveTokensAsync(session.UserId, token);
        }

        // The lock save and the token blocking are passed as one unit to the context's transaction
        // helper.
        await _dbContext.ExecuteTransactionAsync(SetExpired, cancellationToken: cancelToken);
    }
    #endregion TerminateSession

    #region Additional services

    /// <summary>
    /// Runs three separate distinct queries over the same filtered set. Session ids are turned into
    /// strings so that all three arrays share one type.
    /// </summary>
    private static async Task<Dictionary<string, string[]>> GetFiltersData(IQueryable<UserSessionDto> query,
                                                                           CancellationToken cancellationToken)
    {
        var usernames = await query.Select(s => s.Username)
            .Distinct()
            .ToArrayAsync(cancellationToken);

        var sessionIds = await query.Select(s => s.SessionId.ToString())
            .Distinct()
            .ToArrayAsync(cancellationToken);

        var ipAddresses = await query.Select(s => s.IpAddress)
            .Distinct()
            .ToArrayAsync(cancellationToken);

        return new()
        {
            { UsernameField, usernames },
            { SessionIdField, sessionIds },
            { IpAddressField, ipAddresses },
        };
    }
    /// <summary>
    /// Sessions with a null UserId are removed before the join. Search matches on the username
    /// only. Sorting accepts username, startedAt and completedAt, and any other column, sessionId
    /// and ipAddress included, maps to NotSupportedException.
    /// </summary>
    private IQueryable<UserSessionDto> ApplyFilter(IQueryable<UserSession> query,
                                                   UserSessionsRequest request)
    {
        var dto = query
            .Where(session => session.UserId != null)
            .Join(_dbContext.Users,
                  session => session.UserId,
                  user => user.Id,
                  (session, user) => new
                  {
                      Session = session,
                      User = user
                  })
            .ApplySearch(request, obj => obj.User.UserName!)
            .ApplySorting(request, column => column switch
            {
                UsernameField => obj => obj.User.UserName!,
                StartedAtField => obj => obj.Session.StartedAt,
                CompletedAtField => obj => obj.Session.CompletedAt!,
                _ => throw new NotSupportedException()
            });

        // Filters are applied one after another, so they combine as AND. Keys other than username,
        // sessionId, ipAddress, startedAt and completedAt throw NotSupportedException.
        foreach (var filter in request.Filters)
        {
            // The sessionId filter compares the Guid's string form, the same form that
            // GetFiltersData returns.
            dto = filter.Key switch
            {
                UsernameField => dto.ApplyFilter(obj => obj.User.UserName!, filter),
                SessionIdField => dto.ApplyFilter(obj => obj.Session.Id.ToString(), filter),
                IpAddressField => dto.ApplyFilter(obj => obj.Session.IpAddress, filter),
                StartedAtField => dto.ApplyFilter(obj => obj.Session.StartedAt, filter),
                CompletedAtField => dto.ApplyFilter(obj => obj.Session.CompletedAt!.Value, filter),
                _ => throw new NotSupportedException()
            };
        }

        // The DTO projection comes last, so search, sorting and filters work on entity columns.
        // The result shape is the same as in GetUserActiveSession.
        return dto.Select(obj => new UserSessionDto
        {
            SessionId = obj.Session.Id,
            UserId = obj.Session.UserId,
            Username = obj.User.UserName!,
            StartedAt = obj.Session.StartedAt,
            CompletedAt = obj.Session.CompletedAt,
            IpAddress = obj.Session.IpAddress,
            WebClient = obj.Session.WebClient,
            Device = obj.Session.Device
        });
    }
    #endregion Additional services
}
