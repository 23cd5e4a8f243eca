/*
 * Reads users through UserManager.Users and projects them into lightweight DTOs, so each query
 * fetches only the listed columns rather than whole user entities. Single lookups return null when
 * no row matches. The batch lookups return an empty collection for null or empty input without
 * querying. Guid arguments are converted to strings before comparison because user ids are held as
 * strings.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Infrastructure.Identity;

public class UserQueryService : IUserQueryService
{
    private readonly UserManager<ApplicationUser> _userManager;

    public UserQueryService(UserManager<ApplicationUser> userManager)
    {
        _userManager = userManager;
    }
    /// <summary>
    /// Get Users as a dictionary with user id as key
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<Dictionary<string, UserLiteDto>> GetUsersDictionaryAsync(CancellationToken cancellationToken)
    {
        // Loads every user in one query and keys the result by Id, the user's primary key, so keys
        // cannot collide; users with ids a and b give {a: dto, b: dto}.
        return
            await _userManager.Users
            .Select(x => new UserLiteDto()
            {
                Id = x.Id,
                Name = x.UserName!,
                DisplayName = x.DisplayName,
                Email = x.Email!
            }).ToDictionaryAsync(x => x.Id, v => v, cancellationToken);
    }
    /// <summary>
    /// Check if user exists by user id
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> ExistsAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Guid.ToString() yields lowercase hyphenated 8-4-4-4-12 text, so a match needs the stored
        // id in exactly that form; AnyAsync becomes an existence check in SQL.
        return await _userManager.Users.AnyAsync(u => u.Id == userId.ToString(), cancellationToken);
    }
    /// <summary>
    /// Find user by id, return null if user not exists
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<UserLiteDto?> GetUserByIdAsync(string userId, CancellationToken cancellationToken)
    {
        // Filtering and projection run in the database, and FirstOrDefaultAsync gives null when no
        // user has this id.
        return await
            _userManager.Users.Where(u => u.Id == userId).Select(x => new UserLiteDto()
            {
                Id = x.Id,
                Name = x.UserName!,
                DisplayName = x.DisplayName!,
                Email = x.Email!
            }).FirstOrDefaultAsync(cancellationToken);
    }
    /// <summary>
    /// Same lookup as GetUserByIdAsync, but the projection leaves out the email.
    /// </summary>
    public async Task<ShortUserDto?> GetShortUserByIdAsync(string userId, CancellationToken cancellationToken)
    {
        return await
            _userManager.Users.Where(u => u.Id == userId).Select(x => new ShortUserDto()
            {
                Id = x.Id,
                UserName = x.UserName!,
                DisplayName = x.DisplayName!
            }).FirstOrDefaultAsync(cancellationToken);
    }
    /// <summary>
    /// Get users that match the provided ids, return empty list if nothing found. 
    /// </summary>
    /// <param name="userIds"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<List<UserLiteDto>> GetUsersByIdsAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken)
    {
        // Null or empty input returns early, so no query runs with an empty id list.
        if (userIds == null || !userIds.Any())
        {
            return new List<UserLiteDto>();
        }

        // Materializing the ids into a list lets the provider translate Contains into an IN
        // clause; ids with no matching user are simply absent, so three ids with one unknown
        // return two items.
        var userIdStrings = userIds.Select(x => x.ToString()).ToList();

        // Result order follows the database, not the order of userIds.
        return await
            _userManager.Users
            .Where(u => userIdStrings.Contains(u.Id))
            .Select(x => new UserLiteDto()
            {
                Id = x.Id,
                Name = x.UserName!,
                DisplayName = x.DisplayName!,
                Email = x.Email!
            })
            .ToListAsync(cancellationToken);
    }

    public async Task<ShortUserDto[]> GetShortUsersByIdsAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken)
    {
        // Same early return as the list variant, but it returns the shared empty array instead of
        // allocating a new one.
        if (userIds == null || !userIds.Any())
        {
            return Array.Empty<ShortUserDto>();
        }

        var userIdStrings = userIds.Select(x => x.ToString()).ToList();

        return await
            _userManager.Users
            .Where(u => userIdStrings.Contains(u.Id))
            .Select(x => new ShortUserDto()
            {
                Id = x.Id,
                UserName = x.UserName!,
                DisplayName = x.DisplayName!
            })
            .ToArrayAsync(cancellationToken);
    }
}
