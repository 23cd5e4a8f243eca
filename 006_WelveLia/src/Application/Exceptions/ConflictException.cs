/*
 * Exception carrying a message and HTTP 409 Conflict status, with no error list.
 */
using System.Net;

namespace WelveLia.Application.Exceptions;

public class ConflictException : CustomException
{
    public ConflictException(string message)
        : base(message, statusCode: HttpStatusCode.Conflict)
    {
    }
}
