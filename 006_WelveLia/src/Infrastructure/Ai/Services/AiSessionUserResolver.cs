using WelveLia.AI.Services.Intelligence;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Серверная реализация разрешения личности пользователя сессии.
///
/// Живёт в Infrastructure и зависит только от <see cref="AiSessionUserContext"/>
/// (пользовательская сессия) и фоновых контекстов выполнения — без ссылки на Web-слой.
/// </summary>
/// <remarks>
/// Два пути:
/// 1. Пользовательская AI-сессия — <see cref="UserDto"/> из <see cref="AiSessionUserContext"/>.
/// 2. Фоновые контексты — восстановление личности
///    из выставленного <see cref="IntelligenceCallContext"/>.
/// </remarks>
public sealed class AiSessionUserResolver : IAiSessionUserResolver
{
    private readonly AiSessionUserContext _sessionUserContext;

    public AiSessionUserResolver(AiSessionUserContext sessionUserContext)
    {
        _sessionUserContext = sessionUserContext;
    }

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">
    /// Операция выполняется вне контекста AI-сессии (нет выставленного
    /// <see cref="IntelligenceCallContext"/>) или контекст не содержит
    /// корректного идентификатора пользователя.
    /// </exception>
    public UserDto GetCurrentUser()
    {
        // The interactive session user takes precedence. The background call context is consulted
        // only when the session yields no user.
        var userDto = _sessionUserContext.ToUserDto();

        if (userDto is not null) return userDto;

        // With no session user and no call context set, this throws. AiActionAuthorizer turns that
        // exception into a refusal message.
        var call = IntelligenceCallContext.Current
            ?? throw new InvalidOperationException(
                "Операция выполнена вне контекста AI-сессии: личность пользователя не определена.");

        // A missing, unparsable or empty-GUID user id counts as unidentified and throws, so no
        // UserDto is ever built for Guid.Empty.
        return Guid.TryParse(call.UserId, out var userId) && userId != Guid.Empty
            ? AiSessionUserContext.BuildUserDto(userId, call.UserRole)
            : throw new InvalidOperationException("AI-сессия не содержит корректного идентификатора пользователя.");
    }
}
