namespace WelveLia.TaskMining.Engine.Alphabet;

/// <summary>Reduces a <c>ProcessName</c> to its application.</summary>
public static class Applications
{
    /// <summary>
    /// The application, the part of a URL after its scheme and before its path, query or fragment.
    /// </summary>
    public static string ApplicationOf(string processName)
    {
        // An empty name gives an empty application. A name of only spaces also ends up empty,
        // since trimming leaves nothing for the cuts below.
        if (processName.Length == 0)
        {
            return "";
        }

        var application = processName.Trim();
        // Schemes match case-sensitively, so an upper-case scheme stays and becomes part of the
        // application.
        foreach (var scheme in Schemes)
        {
            if (application.StartsWith(scheme, StringComparison.Ordinal))
            {
                application = application[scheme.Length..];
                break;
            }
        }

        // Each cut stops at the first stop character, so "host:8080/a?b#c" gives "host:8080" and
        // the port is kept.
        return Before(Before(Before(application, '/'), '?'), '#');
    }

    private static string Before(string text, char stop)
    {
        var index = text.IndexOf(stop, StringComparison.Ordinal);
        return index >= 0 ? text[..index] : text;
    }

    private static readonly string[] Schemes = ["https://", "http://"];
}
