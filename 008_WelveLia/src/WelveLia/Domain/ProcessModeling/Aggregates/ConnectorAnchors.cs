using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
/// Translates between legacy numeric handle ids and box-relative anchors.
/// </summary>
public static class ConnectorAnchors
{
    /// <summary>
    /// Fallback for empty, unparsable or unknown handles; it is the same point as handles 1 and 2.
    /// </summary>
    public static readonly ConnectorAnchor TopCenter = new(0.5, 0.0);

    /// <summary>
    /// Each border point has two ids, one per source or target convention, so going from anchor to
    /// id needs the source flag.
    /// </summary>
    private static readonly Dictionary<int, ConnectorAnchor> LegacyHandleMap = new()
    {
        // Bottom border
        [0]  = new ConnectorAnchor(0.50, 1.0),
        [3]  = new ConnectorAnchor(0.50, 1.0),
        [14] = new ConnectorAnchor(0.75, 1.0),
        [20] = new ConnectorAnchor(0.75, 1.0),
        [15] = new ConnectorAnchor(0.25, 1.0),
        [21] = new ConnectorAnchor(0.25, 1.0),
        // Top border
        [2]  = new ConnectorAnchor(0.50, 0.0),
        [1]  = new ConnectorAnchor(0.50, 0.0),
        [18] = new ConnectorAnchor(0.75, 0.0),
        [16] = new ConnectorAnchor(0.75, 0.0),
        [19] = new ConnectorAnchor(0.25, 0.0),
        [17] = new ConnectorAnchor(0.25, 0.0),
        // Right border
        [4]  = new ConnectorAnchor(1.0, 0.50),
        [5]  = new ConnectorAnchor(1.0, 0.50),
        [22] = new ConnectorAnchor(1.0, 0.25),
        [24] = new ConnectorAnchor(1.0, 0.25),
        [23] = new ConnectorAnchor(1.0, 0.75),
        [25] = new ConnectorAnchor(1.0, 0.75),
        // Left border
        [6]  = new ConnectorAnchor(0.0, 0.50),
        [7]  = new ConnectorAnchor(0.0, 0.50),
        [26] = new ConnectorAnchor(0.0, 0.25),
        [28] = new ConnectorAnchor(0.0, 0.25),
        [27] = new ConnectorAnchor(0.0, 0.75),
        [29] = new ConnectorAnchor(0.0, 0.75),
        // Corners
        [10] = new ConnectorAnchor(0.0, 0.0),
        [11] = new ConnectorAnchor(1.0, 0.0),
        [12] = new ConnectorAnchor(0.0, 1.0),
        [13] = new ConnectorAnchor(1.0, 1.0),
    };

    /// <summary>Convención fuente legacy.</summary>
    private static readonly int[] SourceHandleIds = [0, 14, 15, 2, 18, 19, 4, 22, 23, 6, 26, 27, 10, 11, 12, 13];

    /// <summary>Convención destino legacy.</summary>
    private static readonly int[] TargetHandleIds = [3, 20, 21, 1, 16, 17, 5, 24, 25, 7, 28, 29];

    /// <summary>
    /// Convierte el handle string enviado por el cliente (<c>"10"</c>, <c>"14"</c>, etc.) a su
    /// anchor en proporciones de box. Sólo soporta IDs numéricos del 0..29 usados por los
    /// íconos de nodo. Si el valor es null o vacío (conexión no asignada a un ícono puntual)
    /// retorna <see cref="TopCenter"/> como fallback seguro.
    /// </summary>
    public static ConnectorAnchor FromLegacyHandle(string? handle)
    {
        // Whitespace-only strings fall back too, as do ids outside the map such as 8 or 30.
        if (string.IsNullOrWhiteSpace(handle)) return TopCenter;
        return int.TryParse(handle, out var id) && LegacyHandleMap.TryGetValue(id, out var anchor)
            ? anchor
            : TopCenter;
    }

    /// <summary>Mismo pero recibiendo el ID ya parseado.</summary>
    public static ConnectorAnchor FromLegacyHandle(int id) =>
        LegacyHandleMap.TryGetValue(id, out var anchor) ? anchor : TopCenter;

    /// <summary>
    /// Inverso de <see cref="FromLegacyHandle(string?)"/>: recibe un <see cref="ConnectorAnchor"/> arbitrario y resuelve el ID legacy más cercano del catálogo, usando distancia euclidiana en el espacio relativo <c>(RelX, RelY)</c>.
    ///
    /// Si el anchor cae exactamente sobre uno de los puntos del catálogo retorna ese ID; si cae entre dos puntos, retorna el más cercano.
    ///
    /// <paramref name="source"/> selecciona el conjunto de candidatos: si es true, busca sólo entre los handles de tipo Source; false, sólo entre los de Target. Cuando el anchor es null el fallback es <c>0</c> para origen y <c>1</c> para destino.
    /// </summary>
    public static int ToNearestLegacyHandleId(ConnectorAnchor? anchor, bool source) =>
        int.Parse(ToNearestLegacyHandle(anchor, source));

    public static string ToNearestLegacyHandle(ConnectorAnchor? anchor, bool source)
    {
        // Null yields bottom centre (0) for a source and top centre (1) for a target.
        if (anchor is null) return source ? "0" : "1";

        // Corners 10 to 13 are source candidates only, so a target anchor on a corner resolves to
        // the nearest border handle.
        var candidates = source ? SourceHandleIds : TargetHandleIds;

        var bestId = candidates[0];
        var bestDist = double.MaxValue;

        foreach (var id in candidates)
        {
            // Every id in both arrays must be a map key, or the indexer throws.
            var candidate = LegacyHandleMap[id];
            var dx = candidate.RelX - anchor.RelX;
            var dy = candidate.RelY - anchor.RelY;
            // Squared distance keeps the ordering without a square root: for (0.6, 1.0), handle 0
            // gives 0.01 and handle 14 gives 0.0225.
            var dist = (dx * dx) + (dy * dy);
            // Strict comparison keeps the earlier id on ties; a NaN coordinate never compares,
            // leaving candidates[0].
            if (dist < bestDist)
            {
                bestDist = dist;
                bestId = id;
            }
        }

        return bestId.ToString();
    }
}
