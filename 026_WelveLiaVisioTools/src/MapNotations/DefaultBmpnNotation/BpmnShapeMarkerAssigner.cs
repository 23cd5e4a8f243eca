/*
 * Derives the BPMN markers for a shape by testing it against a fixed rule list that is built once
 * per instance. Every rule whose condition holds contributes its marker, so one shape can get
 * several markers at once, such as a loop together with compensation.
 */
using WelveLia.Shared.Constants;
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations.DefaultBmpnNotation;

/// <summary>BPMN marker rules. Every matching rule adds its marker.</summary>
public sealed class BpmnShapeMarkerAssigner : IShapeMarkerAssigner
{
    private readonly List<ShapeMarkerRule> _rules = [];

    public BpmnShapeMarkerAssigner() => _rules.AddRange(MarkerRules());

    /// <summary>
    /// The output follows rule order rather than shape data, and a shape that matches no rule
    /// yields an empty list.
    /// </summary>
    public List<NotationElementMarkerType> AssignMarkers(Shape shape) =>
        _rules
            .Where(rule => rule.Condition(shape))
            .Select(r => r.Marker)
            .ToList();

    /// <summary>
    /// Six of the seven rules test a checked action, and only BpmnCollection is tested as a checked
    /// property. Row_1 maps to the participant multiplicity marker.
    /// </summary>
    private static List<ShapeMarkerRule> MarkerRules() =>
    [
        new(s => s.CheckedAction("ParallelLoop"),     NotationElementMarkerType.ParallelMultiInstance),
        new(s => s.CheckedAction("SequentialLoop"),   NotationElementMarkerType.SequentialMultiInstance),
        new(s => s.CheckedAction("StandardLoop"),     NotationElementMarkerType.Loop),
        new(s => s.CheckedAction("Compensation"),     NotationElementMarkerType.Compensation),
        new(s => s.CheckedAction("AdHoc"),            NotationElementMarkerType.AdHoc),
        new(s => s.CheckedProperty("BpmnCollection"), NotationElementMarkerType.Collection),
        new(s => s.CheckedAction("Row_1"),            NotationElementMarkerType.MultiplicityParticipants)
    ];
}
