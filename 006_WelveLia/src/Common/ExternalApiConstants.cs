/*
 * Holds the relative health-check route for version 1 of the external API.
 */
namespace WelveLia.Common
{
    public static class ExternalApiConstants
    {
        public const string HealthPath = "/api/external/v1/health";
    }
}
