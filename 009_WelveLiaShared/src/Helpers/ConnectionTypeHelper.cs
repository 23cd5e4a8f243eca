using WelveLia.Shared.Constants;

namespace WelveLia.Shared.Helpers;

/// <summary>
/// Maps a connection type (diagram, sub type, custom type) to the ArchiMate relationship name the
/// rule matrices are keyed by (ArchiMateNotationValidator).
/// </summary>
public static class ConnectionTypeHelper
{
    private static readonly string[] ArchimateNames =
    [
        ArchiMateConnectors.Composition, ArchiMateConnectors.Aggregation, ArchiMateConnectors.Assignment,
        ArchiMateConnectors.Realization, ArchiMateConnectors.Serving, ArchiMateConnectors.Access,
        ArchiMateConnectors.Influence, ArchiMateConnectors.Association, ArchiMateConnectors.Trigger,
        ArchiMateConnectors.Flow, ArchiMateConnectors.Specialization
    ];

    /// <summary>
    /// The sub type decides, then the custom type; case is ignored, as are an "Archimate" prefix and
    /// the "Triggering" spelling. Null when neither names an ArchiMate relationship.
    /// </summary>
    public static string? GetArchimateConnectionType(string typeName, string subType, string? customType)
    {
        foreach (var part in new[] { subType, customType })
        {
            if (string.IsNullOrEmpty(part)) continue;
            var name = part.StartsWith("Archimate", StringComparison.OrdinalIgnoreCase) ? part[9..] : part;
            if (name.Equals("Triggering", StringComparison.OrdinalIgnoreCase)) name = ArchiMateConnectors.Trigger;
            var match = Array.Find(ArchimateNames, n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match is not null) return match;
        }
        return null;
    }
}
