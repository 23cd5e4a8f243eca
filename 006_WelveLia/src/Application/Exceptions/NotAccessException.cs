/*
 * Exception carrying a message, reported with HTTP 404 Not Found status.
 */
using System.Net;

namespace WelveLia.Application.Exceptions;

public class NotAccessException : CustomException
{
    public NotAccessException(string message)
        : base(message, statusCode: HttpStatusCode.NotFound)
    {
    }
}
