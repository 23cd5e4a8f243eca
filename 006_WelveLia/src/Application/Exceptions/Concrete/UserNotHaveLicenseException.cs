/*
 * Business exception carrying only the user name, with no message.
 */
namespace WelveLia.Application.Exceptions.Concrete;

public sealed class UserNotHaveLicenseException(string userName) : BusinessException
{
    public string UserName { get; init; } = userName;
}
