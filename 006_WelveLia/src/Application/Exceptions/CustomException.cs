/*
 * Base exception carrying an HTTP status and an optional list of error messages. The status
 * defaults to 500, and the list stays null when none is passed.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace WelveLia.Application.Exceptions;

public class CustomException : Exception
{
    public List<string> ErrorMessages { get; }

    public HttpStatusCode StatusCode { get; }

    public CustomException(
        string message,
        List<string> errors = default,
        HttpStatusCode statusCode = HttpStatusCode.InternalServerError)
        : base(message)
    {
        ErrorMessages = errors;
        StatusCode = statusCode;
    }
}
