using Microsoft.Extensions.DependencyInjection;
using WelveLia.ChromiumCore.Constants.ProcessMap;
using WelveLia.ChromiumCore.Configuration;
using WelveLia.ChromiumCore.Handlers;
using WelveLia.ChromiumCore;

namespace WelveLia.ChromiumCore.Extensions;

/// <summary>Dependency injection helpers for using ChromiumCore from other projects.</summary>
public static class ChromiumCoreExtensions
{
    /// <summary>
    /// Registers the screenshot/PDF services together with the process map screenshot handler,
    /// which is resolved via <c>IEnumerable&lt;IScreenshotPageHandler&gt;</c>.
    /// </summary>
    public static IServiceCollection AddChromiumCore(this IServiceCollection services,
        Action<ChromiumSettings>? configureSettings = null)
    {
        // Without a delegate, this method leaves ChromiumSettings unconfigured.
        if (configureSettings is not null)
            services.Configure(configureSettings);

        services.AddHttpContextAccessor();

        // Registered as a singleton. Further handlers are added the same way and resolved together
        // through IEnumerable<IScreenshotPageHandler>.
        services.AddSingleton<IScreenshotPageHandler, ProcessMapScreenshotHandler>();
        services.AddSingleton<IPdfExportService, PdfExportService>();
        services.AddSingleton<IPageScreenshotService, PageScreenshotService>();

        return services;
    }
}
