/*
 * Reduces free-form URLs, scheme strings, paths and bare host names to a registrable domain
 * (eTLD+1). ExtractDomain tries its parsers in a fixed order and stops at the first one that
 * yields a host: an absolute URI, then a known scheme followed by "://", then a path scan, then
 * the whole input as a host name. GetEtldPlusOne then looks the host up in the public suffix list
 * held by the shared lazy parser.
 */
using System.Text.RegularExpressions;
using Nager.PublicSuffix;
using Nager.PublicSuffix.RuleProviders;

namespace WelveLia.Helpers.TaskMining;

public static class UrlHelper
{
    private static readonly Lazy<DomainParser> _domainParser;
    private static readonly HashSet<string> _commonUrlSchemes;
    private static readonly Regex _urlSchemeRegex;
    private static readonly Regex _domainRegex;
    private static readonly Regex _ipv4Regex;
    private static readonly int _maxDomainLength;
    private static readonly int _maxLabelLength;
    private static readonly int _minTldLength;

    static UrlHelper()
    {
        _maxDomainLength = 253;
        _maxLabelLength = 63;
        _minTldLength = 2;

        // The public suffix list is fetched over HTTP, blocking, on the first domain lookup. If
        // that throws, the exception is kept and each lookup returns the host unchanged.
        _domainParser = new Lazy<DomainParser>(() =>
        {
            var ruleProvider = new SimpleHttpRuleProvider(null, null, null, Nager.PublicSuffix.Models.TldRuleDivisionFilter.All);
            ruleProvider.BuildAsync().Wait();
            return new DomainParser(ruleProvider);
        });
        _commonUrlSchemes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "http", "https", "ftp", "ftps", "ssh", "telnet",
            "file", "mailto", "imap", "nntp", "irc", "rtsp", "rtmp"
        };

        // Two characters of a 63-character label are taken by the required alphanumeric first and
        // last characters. That leaves at most 61 for the body.
        var labelMaxBodyLength = _maxLabelLength - 2;
        _urlSchemeRegex = new Regex(@"^([a-zA-Z][a-zA-Z0-9+\-.]*)://", RegexOptions.Compiled);
        _domainRegex = new Regex($@"^(?:[a-zA-Z0-9](?:[a-zA-Z0-9-]{{0,{labelMaxBodyLength}}}[a-zA-Z0-9])?\.)+[a-zA-Z]{{{_minTldLength},}}$", RegexOptions.Compiled);
        _ipv4Regex = new Regex(@"^(\d{1,3}\.){3}\d{1,3}$", RegexOptions.Compiled);
    }

    public static string? ExtractDomain(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        input = input.Trim();

        // Absolute URIs are handled first, using the host that Uri parsed.
        if (Uri.TryCreate(input, UriKind.Absolute, out var uri))
        {
            return GetEtldPlusOne(uri.Host);
        }

        if (TryExtractHostFromProtocol(input, out var host))
        {
            return GetEtldPlusOne(host);
        }

        if (TryExtractHostFromPath(input, out host))
        {
            return GetEtldPlusOne(host);
        }

        if (IsValidHostName(input))
        {
            return GetEtldPlusOne(input);
        }

        return null;
    }

    private static bool TryExtractHostFromProtocol(string input, out string? host)
    {
        host = null;

        var match = _urlSchemeRegex.Match(input);
        if (!match.Success)
        {
            return false;
        }

        var scheme = match.Groups[1].Value;
        if (!_commonUrlSchemes.Contains(scheme))
        {
            return false;
        }

        var remaining = input[match.Length..];
        if (string.IsNullOrEmpty(remaining) || remaining.StartsWith('/'))
        {
            host = scheme;
            return true;
        }

        // The host ends at the first '/', '?', '#' or ':', so ports and paths are cut off.
        var hostEnd = remaining.IndexOfAny(['/', '?', '#', ':']);
        host = hostEnd > 0 ? remaining[..hostEnd] : remaining;

        return !string.IsNullOrEmpty(host);
    }

    private static bool TryExtractHostFromPath(string input, out string? host)
    {
        host = null;
        var cleanInput = input;

        // The query and fragment are cut only when their marker is not the first character.
        var queryPos = cleanInput.IndexOf('?');
        if (queryPos > 0)
        {
            cleanInput = cleanInput[..queryPos];
        }

        var fragmentPos = cleanInput.IndexOf('#');
        if (fragmentPos > 0)
        {
            cleanInput = cleanInput[..fragmentPos];
        }

        var domainMatch = _domainRegex.Match(cleanInput);
        if (domainMatch.Success)
        {
            host = domainMatch.Value;
            return true;
        }

        // Falls back to the first slash- or backslash-separated segment that is a valid host. For
        // example, "docs.example.org/page/1" yields "docs.example.org".
        var parts = cleanInput.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            if (IsValidHostName(part))
            {
                host = part;
                return true;
            }
        }

        return false;
    }

    private static bool IsValidHostName(string? input)
    {
        // 253 is the overall domain length limit, and anything longer is rejected before any
        // pattern is tried.
        if (string.IsNullOrEmpty(input) || input.Length > _maxDomainLength)
        {
            return false;
        }

        if (_domainRegex.IsMatch(input))
        {
            return true;
        }

        if (Regex.IsMatch(input, @"^(\d{1,3}\.){3}\d{1,3}$"))
        {
            var octets = input.Split('.');
            foreach (var octet in octets)
            {
                if (!int.TryParse(octet, out var num) || num < 0 || num > 255)
                {
                    return false;
                }
            }

            return true;
        }

        return input.Equals("localhost", StringComparison.OrdinalIgnoreCase);
    }

    private static string? GetEtldPlusOne(string? host)
    {
        if (string.IsNullOrEmpty(host))
        {
            return null;
        }

        try
        {
            // For a host such as "docs.example.co.uk", the lookup gives "example.co.uk". A null
            // parse result, or any exception, returns the host unchanged.
            var result = _domainParser.Value.Parse(host);
            return result is null ? host : result.RegistrableDomain;
        }
        catch
        {
            return host;
        }
    }
}
