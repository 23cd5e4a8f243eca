/*
 * Translates Visio master names into EPC element type names and returns null for any name that is
 * not listed.
 */
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations.DefaultEpcNotation;

public sealed class MapVisioToEpc : IMapVisioNotation
{
    public string? MapElement(string visioName)
    {
        // Matching is exact and case-sensitive. Both Process path and Process group map to
        // interface.
        return visioName switch
        {
            // Instances
            "OR" => "or",
            "XOR" => "xor",
            "AND" => "and",

            // Shapes
            "Event" => "event",
            "Function" => "activity",
            "Organizational unit" => "organizational_unit",
            "Enterprise area" => "location",
            "Process path" => "interface",
            "Process group" => "interface",
            "Component" => "it_system",
            "Information/ Material" => "document",
            _ => null
        };
    }
}
