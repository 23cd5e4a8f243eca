using System.Linq;
using System.Text.RegularExpressions;

namespace WelveLia.TaskMining.Engine.Processes;

/// <summary>
/// An application's object type: its domain host, plus its leading path segments.
/// Query strings and fragments are dropped, and so are path segments that are
/// resource identifiers, so that two pages of the same kind share one type. A
/// negative segment count keeps all but that many trailing segments; an application
/// without a dotted host is its own type.
/// </summary>
public static class ObjectTypes
{
    private static readonly Regex IdSegment = new(@"^(\d+|\[ID\]|\[IFRAME\]|<ID>)$", RegexOptions.CultureInvariant);

    public static string Of(string application, int pathSegments = 2)
    {
        if (application.Length == 0)
            return "";
        // The query is cut before the fragment, so a fragment inside the query goes too.
        var url = application.Split('?', 2)[0].Split('#', 2)[0];
        var host = url.Split('/', 2)[0];
        if (!host.Contains('.'))
            return host;
        // Empty parts from doubled or trailing slashes and identifier segments are removed before
        // counting.
        var path = url.Split('/').Skip(1).Where(part => part.Length > 0 && !IdSegment.IsMatch(part)).ToList();
        // Example with path a/b/c: 2 keeps a/b, -1 keeps a/b, and -5 keeps none, so only the host
        // is returned.
        var kept = pathSegments >= 0 ? System.Math.Min(pathSegments, path.Count) : System.Math.Max(path.Count + pathSegments, 0);
        return kept > 0 ? string.Join('/', path.Take(kept).Prepend(host)) : host;
    }
}
