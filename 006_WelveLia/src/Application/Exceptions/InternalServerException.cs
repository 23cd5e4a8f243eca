/*
 * Exception with 500 status and an optional error list; this fixes the base default explicitly.
 */
using System.Collections.Generic;
using System.Net;

namespace WelveLia.Application.Exceptions;

public class InternalServerException : CustomException
{
    public InternalServerException(string message, List<string> errors = default)
        : base(message, errors, HttpStatusCode.InternalServerError)
    {
    }
}
