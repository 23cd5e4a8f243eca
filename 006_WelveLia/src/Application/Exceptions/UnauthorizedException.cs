/*
 * Exception carrying a message and HTTP 401 Unauthorized status, with no error list.
 */
using System.Net;

namespace WelveLia.Application.Exceptions;

public class UnauthorizedException : CustomException
{
    public UnauthorizedException(string message)
        : base(message, statusCode: HttpStatusCode.Unauthorized)
    {
    }
}
