/*
 * Reads user identity records from the ApplicationUser set without change tracking and maps them
 * to EvvivioUserSummary keyed by Guid. Stored ids are strings, so each method formats incoming
 * Guids with the invariant culture for the query and parses stored ids back with Guid.TryParse. A
 * row whose id does not parse is logged as a warning and skipped. The single and batch reads apply
 * the same name fallbacks, and search returns only ids, which can be passed to the batch read.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Identity;
using WelveLia.Application.Identity.Models;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Services.Identity;

/// <summary>
/// UserDirectoryReader: чтение identity-данных пользователей. Сырой
/// <see cref="PSDatabaseContext"/> доступен напрямую (Web-сборка имеет референс Infrastructure).
/// </summary>
public sealed class UserDirectoryReader : IUserDirectoryReader
{
    private readonly PSDatabaseContext _psDatabaseContext;
    private readonly ILogger<UserDirectoryReader> _logger;

    public UserDirectoryReader(
        PSDatabaseContext psDatabaseContext,
        ILogger<UserDirectoryReader> logger)
    {
        _psDatabaseContext = psDatabaseContext;
        _logger = logger;
    }

    public async Task<EvvivioUserSummary?> GetUserAsync(
        Guid userId,
        CancellationToken cancellationToken)
    {
        // A null format gives the hyphenated "D" form, and the query compares against this string,
        // so only ids stored in that form are found.
        var idString = userId.ToString(null, CultureInfo.InvariantCulture);

        var row = await _psDatabaseContext.Set<ApplicationUser>()
            .AsNoTracking()
            .Where(item => item.Id == idString)
            .Select(item => new
            {
                item.Id,
                item.UserName,
                item.DisplayName,
                item.Email
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (row is null)
        {
            return null;
        }

        // An unparsable stored id yields null, which the caller cannot tell apart from a missing
        // user.
        if (!Guid.TryParse(row.Id, out var parsedUserId))
        {
            _logger.LogWarning(
                "ApplicationUser.Id не парсится в Guid: {RawId} — запись пропущена в UserDirectoryReader.GetUserAsync",
                row.Id);
            return null;
        }

        var userName = row.UserName ?? parsedUserId.ToString();
        // The display name falls back to the user name, then to the Guid text: with DisplayName
        // null and UserName "ivanov" it is "ivanov", and with both null it is the Guid string.
        var displayName = row.DisplayName ?? row.UserName ?? parsedUserId.ToString();

        return new EvvivioUserSummary(parsedUserId, userName, displayName, row.Email);
    }

    public async Task<IReadOnlyDictionary<Guid, EvvivioUserSummary>> GetUsersBatchAsync(
        IReadOnlyCollection<Guid> userIds,
        CancellationToken cancellationToken)
    {
        // Empty input returns before touching the database.
        if (userIds.Count == 0)
        {
            return new Dictionary<Guid, EvvivioUserSummary>();
        }

        var idStrings = userIds
            .Select(id => id.ToString(null, CultureInfo.InvariantCulture))
            .ToList();

        var rows = await _psDatabaseContext.Set<ApplicationUser>()
            .AsNoTracking()
            .Where(user => idStrings.Contains(user.Id))
            .Select(user => new
            {
                user.Id,
                user.UserName,
                user.DisplayName,
                user.Email
            })
            .ToListAsync(cancellationToken);

        var result = new Dictionary<Guid, EvvivioUserSummary>();
        foreach (var row in rows)
        {
            if (!Guid.TryParse(row.Id, out var parsedUserId))
            {
                _logger.LogWarning(
                    "ApplicationUser.Id не парсится в Guid: {RawId} — запись пропущена в batch",
                    row.Id);
                continue;
            }

            var userName = row.UserName ?? parsedUserId.ToString();
            var displayName = row.DisplayName ?? row.UserName ?? parsedUserId.ToString();

            result[parsedUserId] = new EvvivioUserSummary(parsedUserId, userName, displayName, row.Email);
        }

        return result;
    }

    public async Task<IReadOnlyList<Guid>> SearchUserIdsAsync(
        string term,
        int limit,
        CancellationToken cancellationToken)
    {
        // A blank term or a non-positive limit returns an empty list without querying.
        if (string.IsNullOrWhiteSpace(term) || limit <= 0)
        {
            return Array.Empty<Guid>();
        }

        // The trimmed term is wrapped for a substring match: "  ann " becomes "%ann%", matched
        // case-insensitively by ILike against user name, display name or email.
        var pattern = $"%{term.Trim()}%";

        var rawIds = await _psDatabaseContext.Set<ApplicationUser>()
            .AsNoTracking()
            .Where(user => EF.Functions.ILike(user.UserName!, pattern)
                || EF.Functions.ILike(user.DisplayName!, pattern)
                || EF.Functions.ILike(user.Email!, pattern))
            .OrderBy(user => user.UserName)
            .ThenBy(user => user.Id)
            .Take(limit)
            .Select(user => user.Id)
            .ToListAsync(cancellationToken);

        var result = new List<Guid>(rawIds.Count);
        foreach (var rawId in rawIds)
        {
            // Unparsable ids are dropped after Take, so the result can hold fewer than limit ids.
            if (Guid.TryParse(rawId, out var parsed))
            {
                result.Add(parsed);
            }
            else
            {
                _logger.LogWarning(
                    "ApplicationUser.Id не парсится в Guid: {RawId} — запись пропущена в search",
                    rawId);
            }
        }

        return result;
    }
}
