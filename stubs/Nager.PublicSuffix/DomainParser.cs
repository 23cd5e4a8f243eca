// Stand-in for Nager.PublicSuffix (the library is not served by any registry): fetches the public
// suffix list over HTTP and finds a host's registrable domain by the list's rules (longest match,
// "*." wildcards, "!" exceptions, "*" when no rule matches).
using Nager.PublicSuffix.Models;
using Nager.PublicSuffix.RuleProviders;

namespace Nager.PublicSuffix.Models
{
    public enum TldRuleDivisionFilter { All, ICANN, Private }
}

namespace Nager.PublicSuffix.RuleProviders
{
    public interface IRuleProvider
    {
        IReadOnlyCollection<string> Rules { get; }
    }

    public class SimpleHttpRuleProvider(object? configuration, object? cacheProvider, HttpClient? httpClient,
        TldRuleDivisionFilter filter = TldRuleDivisionFilter.All) : IRuleProvider
    {
        public const string DataUrl = "https://publicsuffix.org/list/public_suffix_list.dat";
        public IReadOnlyCollection<string> Rules { get; private set; } = [];

        public async Task<bool> BuildAsync(bool ignoreCache = false, CancellationToken cancellationToken = default)
        {
            using var client = httpClient is null ? new HttpClient() : null;
            Rules = ParseRules(await (httpClient ?? client!).GetStringAsync(DataUrl, cancellationToken), filter);
            return true;
        }

        /// <summary>Rules of the list text, keeping the ICANN and/or private section as the filter asks.</summary>
        public static IReadOnlyCollection<string> ParseRules(string text, TldRuleDivisionFilter filter)
        {
            var rules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var division = TldRuleDivisionFilter.All;
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("// ===BEGIN ICANN")) division = TldRuleDivisionFilter.ICANN;
                else if (line.StartsWith("// ===BEGIN PRIVATE")) division = TldRuleDivisionFilter.Private;
                if (line.Length == 0 || line.StartsWith("//")) continue;
                if (filter == TldRuleDivisionFilter.All || filter == division) rules.Add(line.Split(' ')[0]);
            }
            return rules;
        }
    }
}

namespace Nager.PublicSuffix
{
    public class DomainInfo(string? registrableDomain, string topLevelDomain)
    {
        public string? RegistrableDomain { get; } = registrableDomain;
        public string TopLevelDomain { get; } = topLevelDomain;
    }

    public class DomainParser(IRuleProvider ruleProvider)
    {
        public DomainInfo? Parse(string domain)
        {
            var labels = domain.Trim().TrimEnd('.').ToLowerInvariant().Split('.');
            if (labels.Any(string.IsNullOrEmpty)) return null;
            var rules = ruleProvider.Rules;
            var suffixLength = 1;
            for (var n = labels.Length; n >= 1; n--)
            {
                var tail = string.Join('.', labels[^n..]);
                if (rules.Contains("!" + tail)) { suffixLength = n - 1; break; }
                if (rules.Contains(tail) || (n > 1 && rules.Contains("*." + string.Join('.', labels[^(n - 1)..]))))
                {
                    suffixLength = n;
                    break;
                }
            }
            var suffix = string.Join('.', labels[^suffixLength..]);
            return new DomainInfo(labels.Length > suffixLength ? string.Join('.', labels[^(suffixLength + 1)..]) : null, suffix);
        }
    }
}
