/*
 * Business exception with no message or data, raised for a missing user.
 */
namespace WelveLia.Application.Exceptions.Concrete;

public sealed class UserNotFoundException : BusinessException
{
    public UserNotFoundException()
    {
    }
}
