/*
 * Lists the notation element markers that apply to a given Visio shape.
 */
using WelveLia.Shared.Constants;
using WelveLia.VisioTools.Schema.Base;
using System.Collections.Generic;

namespace WelveLia.VisioTools.MapNotations
{
    public interface IShapeMarkerAssigner
    {
        List<NotationElementMarkerType> AssignMarkers(Shape shape);
    }
}
