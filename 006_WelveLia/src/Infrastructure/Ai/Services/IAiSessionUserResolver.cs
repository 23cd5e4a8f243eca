using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Определение текущего пользователя для AI-сервисов.
/// </summary>
public interface IAiSessionUserResolver
{
    /// <summary>
    /// Synchronous: the user must be resolvable without awaiting.
    /// </summary>
    UserDto GetCurrentUser();
}
