/*
 * Raises request body limits for Kestrel and multipart forms, and separately for IIS, to allow
 * very large uploads.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

using System.Runtime.Versioning;

namespace WelveLia.Extensions;

internal static class RequestSizeLimitExtensions
{
	public static IServiceCollection ConfigureRequestSizeLimits(this IServiceCollection services)
	{
		services
			.Configure<KestrelServerOptions>(options =>
			{
				options.Limits.MaxRequestBodySize = long.MaxValue;
			});

		services.Configure<FormOptions>(options =>
		{
			// 4294967295 is 2^32 − 1 bytes, one byte under 4 GiB.
			options.MultipartBodyLengthLimit = 4294967295; // 4GB
		});

		return services;
	}
}

internal static class IisConfigurationHelper
{
	/// <summary>
	/// Flagged Windows-only, so platform analyzers warn about calls not guarded by an OS check.
	/// </summary>
	[SupportedOSPlatform("windows")]
	public static void ConfigureIisOptions(this IServiceCollection services)
	{

		services.Configure<IISServerOptions>(options =>
		{
			options.MaxRequestBodySize = long.MaxValue;
		});
	}
}
