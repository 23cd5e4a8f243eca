using WelveLia.Shared.Constants;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations.DefaultEpcNotation;

/// <summary>EPC notation does not use any markers.</summary>
public sealed class EpcShapeMarkerAssigner : IShapeMarkerAssigner
{
    /// <summary>
    /// Returns a new empty list on every call, never null.
    /// </summary>
    public List<NotationElementMarkerType> AssignMarkers(Shape shape) => [];
}
