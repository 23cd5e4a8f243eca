/*
 * Business exception carrying the inactive user's login and id, with no message.
 */
namespace WelveLia.Application.Exceptions.Concrete;

public sealed class UserInactiveException(string login, string userId) : BusinessException
{
    public string UserId { get; init; } = userId;
    public string Login { get; init; } = login;
}
