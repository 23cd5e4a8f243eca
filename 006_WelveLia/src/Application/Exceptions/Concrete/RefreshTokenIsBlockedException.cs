/*
 * Business exception with no message or data, raised for a blocked refresh token.
 */
namespace WelveLia.Application.Exceptions.Concrete;

public sealed class RefreshTokenIsBlockedException : BusinessException
{
    public RefreshTokenIsBlockedException()
    {
    }
}
