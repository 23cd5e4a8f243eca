/*
 * Holds localization options bound from the LocalizationSettings configuration section; each
 * property stays null when its key is absent.
 */
namespace WelveLia.Infrastructure.Localization
{
    public class LocalizationSettings
    {
        public bool? EnableLocalization { get; set; }

        public string? ResourcesPath { get; set; }

        public string[]? SupportedCultures { get; set; }

        public string? DefaultRequestCulture { get; set; }

        public bool? FallbackToParent { get; set; }
    }
}
