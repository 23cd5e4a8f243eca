/*
 * Registers localization services from configuration. Request culture options are configured only
 * when localization is explicitly enabled and a resources path is given. AddLocalization runs in
 * every case, using the configured resources path or a default.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Localization;
using System.Globalization;
using System.Linq;

namespace WelveLia.Infrastructure.Localization;

internal static class Startup
{
    internal static IServiceCollection AddPOLocalization(this IServiceCollection services, IConfiguration config)
    {
        var localizationSettings = config.GetSection("LocalizationSettings").Get<LocalizationSettings>();
        // The property pattern needs EnableLocalization to be exactly true (null or false fail)
        // and ResourcesPath to be non-null. A missing section yields null and skips this block.
        if (localizationSettings is {EnableLocalization: true, ResourcesPath: not null})
        {
            services.Configure<RequestLocalizationOptions>(options =>
            {
                // The lambda runs when the options are first resolved, not at registration. Null
                // SupportedCultures leaves both culture lists null, and an unknown culture name
                // makes the CultureInfo constructor throw at that point.
                var supportedCultures = localizationSettings.SupportedCultures?
                    .Select(x => new CultureInfo(x))
                    .ToList();
                // Falls back to "ru" when no default culture is configured.
                options.DefaultRequestCulture = new RequestCulture(localizationSettings.DefaultRequestCulture ?? "ru");
                options.SupportedCultures = supportedCultures;
                options.SupportedUICultures = supportedCultures;
            });
        }

        services.AddLocalization(options =>
        {
            // The null-conditional covers a missing section, in which case resources are looked up
            // under "Resources".
            options.ResourcesPath = localizationSettings?.ResourcesPath ?? "Resources";
        });

        return services;
    }
}
