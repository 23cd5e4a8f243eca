/*
 * Declares read-only user lookups: every user as a dictionary, an existence check, and single or
 * batch fetches returning lite or short DTOs.
 */
using WelveLia.Application.DTOs.Core.Identity;

namespace WelveLia.Application.Interfaces.Core.Identity;

public interface IUserQueryService
{
    Task<Dictionary<string, UserLiteDto>> GetUsersDictionaryAsync(CancellationToken cancellationToken);
    Task<bool> ExistsAsync(Guid userId, CancellationToken cancellationToken);
    /// <summary>
    /// Single lookups take the user id as a string, while the batch lookups and the existence check
    /// take Guids.
    /// </summary>
    Task<UserLiteDto> GetUserByIdAsync(string userId, CancellationToken cancellationToken);
    Task<ShortUserDto> GetShortUserByIdAsync(string userId, CancellationToken cancellationToken);
    Task<List<UserLiteDto>> GetUsersByIdsAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken);
    Task<ShortUserDto[]> GetShortUsersByIdsAsync(IEnumerable<Guid> userIds, CancellationToken cancellationToken);
}
