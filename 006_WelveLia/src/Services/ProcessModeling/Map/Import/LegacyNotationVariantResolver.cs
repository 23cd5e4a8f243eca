/*
 * Infers a variant for "c4" notation from the node types found in imported data; any other
 * notation gets null.
 */
using System.Collections.Generic;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public static class LegacyNotationVariantResolver
{
    public static string? InferVariant(string notation, ISet<string> nodeTypes)
    {
        if (notation != "c4")
        {
            return null;
        }

        // Order matters: a set with both component and container types yields "component", and an
        // empty set ends at "context".
        if (nodeTypes.Contains("c4_component"))
        {
            return "component";
        }

        if (nodeTypes.Contains("c4_container") || nodeTypes.Contains("c4_container_database"))
        {
            return "container";
        }

        return "context";
    }
}
