/*
 * Reads the caller's origin and the bearer token from an HTTP request.
 */
using Microsoft.AspNetCore.Http;

using System;
using System.Threading.Tasks;

namespace WelveLia.Extensions;

public static class RequestExtensions
{
	public static async Task<string> GetCurrentHostNameAsync(this HttpRequest request)
	{
		var origin = request.Headers.Origin;
		var referer = request.Headers.Referer;

		Uri uriResult;
		// Origin wins over Referer; with neither, the request's own scheme and host are used.
		if (!string.IsNullOrWhiteSpace(origin))
		{
			uriResult = new Uri(origin);
		}
		else if (!string.IsNullOrWhiteSpace(referer))
		{
			uriResult = new Uri(referer);
		}
		else
		{
			return $"{request.Scheme}://{request.Host}";
		}

		return $"{uriResult.Scheme}://{uriResult.Authority}";
	}

	public static string GetBearerToken(this HttpRequest request)
	{
		var bearerToken = request.Headers.Authorization.ToString();
		if (!bearerToken.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
		{
			return string.Empty;
		}

		// The prefix match ignores case and the rest is trimmed, so "bearer  abc " gives "abc".
		return bearerToken["Bearer ".Length..].Trim();
	}

}
