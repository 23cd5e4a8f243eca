/*
 * Policy name string for authorizing calls to the external API.
 */
namespace WelveLia.Infrastructure.Auth.Policies;

public static class ExternalApiAuth
{
    public const string Policy = "ExternalApiPolicy";
}
