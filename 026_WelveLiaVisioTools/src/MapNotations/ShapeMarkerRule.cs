/*
 * Pairs a shape predicate with the notation marker it assigns.
 */
using WelveLia.Shared.Constants;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations;

public sealed record ShapeMarkerRule(Func<Shape, bool> Condition, NotationElementMarkerType Marker);
