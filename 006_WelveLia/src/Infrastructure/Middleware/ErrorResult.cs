/*
 * Defines the error body that ExceptionMiddleware fills and serializes as JSON. It carries the
 * status code, an error id to quote to support, and the exception's details.
 */
using System.Collections.Generic;

namespace WelveLia.Infrastructure.Middleware;

/// <summary>Describes the custom error object.</summary>
public class ErrorResult
{
    public string Source { get; set; }

    public string Exception { get; set; }

    public string ErrorId { get; set; }

    public string SupportMessage { get; set; }

    public int StatusCode { get; set; }

    public string Error { get; set; }

    /// <summary>
    /// Starts as an empty list so it is never null on a fresh instance; ExceptionMiddleware
    /// replaces it with the caught exception's messages.
    /// </summary>
    public List<string> Messages { get; set; } = new();

}
