/*
 * Business exception with no message or data, raised for a rejected refresh token.
 */
namespace WelveLia.Application.Exceptions.Concrete;

public sealed class InvalidRefreshTokenException : BusinessException
{
    public InvalidRefreshTokenException()
    {
    }
}
