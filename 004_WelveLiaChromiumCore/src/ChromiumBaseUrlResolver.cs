using Microsoft.AspNetCore.Hosting.Server.Features;

namespace WelveLia.ChromiumCore;

public static class ChromiumBaseUrlResolver
{
    private const string DefaultBaseUrl = "https://localhost:5001";

    public static string Resolve(
        string? configuredBaseUrl,
        IReadOnlyCollection<string> serverAddresses,
        string? requestBaseUrl)
    {
        // A configured value wins outright and is only trimmed of whitespace and trailing slashes.
        if (!string.IsNullOrWhiteSpace(configuredBaseUrl))
            return configuredBaseUrl.Trim().TrimEnd('/');

        if (serverAddresses.Count > 0 && !serverAddresses.Any(IsHttps))
            return SanitizeWildcardHost(serverAddresses.First()).TrimEnd('/');

        if (!string.IsNullOrWhiteSpace(requestBaseUrl))
            return requestBaseUrl.TrimEnd('/');

        // Reached only with no addresses, or with at least one HTTPS address and no request
        // origin.
        var preferred = serverAddresses.FirstOrDefault(IsHttps) ?? serverAddresses.FirstOrDefault();
        if (preferred is not null)
            return SanitizeWildcardHost(preferred).TrimEnd('/');

        return DefaultBaseUrl;
    }

    private static bool IsHttps(string address) =>
        address.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private static string SanitizeWildcardHost(string address)
    {
        var schemeEnd = address.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0)
            return address;

        var hostStart = schemeEnd + "://".Length;
        var pathStart = address.IndexOf('/', hostStart);
        var authority = pathStart < 0
            ? address[hostStart..]
            : address[hostStart..pathStart];
        var colonIndex = authority.LastIndexOf(':');
        // Comparing against the last ']' keeps IPv6 colons: in [::]:5000 the colon at 4 follows
        // ']' at 3, so the host is [::], while [::1] has no port to cut.
        var host = colonIndex > authority.LastIndexOf(']')
            ? authority[..colonIndex]
            : authority;

        if (host is not ("" or "*" or "+" or "0.0.0.0" or "[::]"))
            return address;

        return string.Concat(
            address.AsSpan(0, hostStart),
            "localhost",
            address.AsSpan(hostStart + host.Length));
    }
}
