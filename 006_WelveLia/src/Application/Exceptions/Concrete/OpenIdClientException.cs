/*
 * Joins an error code and its description as "error: description", so "invalid_grant" and
 * "expired" give "invalid_grant: expired", with 400 status.
 */
using System.Net;

namespace WelveLia.Application.Exceptions.Concrete;

public sealed class OpenIdClientException(string error, string description) : CustomException(Format(error, description), statusCode: HttpStatusCode.BadRequest)
{
    private static string Format(string error, string description) => $"{error}: {description}";
}
