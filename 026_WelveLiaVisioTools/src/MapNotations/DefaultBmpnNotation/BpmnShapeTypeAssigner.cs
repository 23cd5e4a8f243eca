/*
 * Maps a shape to a more specific type string by testing it against an ordered list of rules,
 * falling back to the shape's own BaseType. The constructor builds each rule group and adds a
 * BaseType equality condition to most groups through ConstructRulesForType. It then sorts all
 * rules by condition count, so rules with more conditions are tried first. AssignType walks that
 * single sorted list and returns the ShapeType of the first rule whose ConditionsMatch accepts the
 * shape. The rule list is built once per instance and is only read after that.
 */
using WelveLia.VisioTools.Schema.Base;

namespace WelveLia.VisioTools.MapNotations.DefaultBmpnNotation;

public sealed class BpmnShapeTypeAssigner : IShapeTypeAssigner
{
    /// <summary>
    /// Filled and then sorted in the constructor; the order of this list is the priority order that
    /// AssignType uses.
    /// </summary>
    private readonly List<ShapeTypeRule> _rules = new();

    public BpmnShapeTypeAssigner()
    {
        // Start Events
        _rules.AddRange(ConstructRulesForType("start_event_none", StartEventRules()));
        // Both start groups are tagged with the same base type. The extra StartNonInterrupting
        // condition gives the non-interrupting rules three conditions in all, so after sorting
        // they are tried before the plain two-condition start rules.
        _rules.AddRange(ConstructRulesForType("start_event_none", StartEventNonInterruptingRules()));
        _rules.AddRange(ConstructRulesForType("start_event_none", StartEventInterruptingRules()));

        // End Events
        _rules.AddRange(ConstructRulesForType("end_event_none", EndEventRules()));

        // Intermediate Events
        _rules.AddRange(ConstructRulesForType("intermediate_event_catch_none", IntermediateCatchEventRules()));
        // Throw, boundary and non-interrupting boundary rules share the catch base type and differ
        // only in their extra conditions. For example, a shape with a boundary host,
        // IntermediateNonInterrupting and Timer reaches the four-condition
        // boundary_non_interrupting_event_timer rule before boundary_event_timer (three
        // conditions) or intermediate_event_catch_timer (two).
        _rules.AddRange(ConstructRulesForType("intermediate_event_catch_none", IntermediateThrowEventRules()));
        _rules.AddRange(ConstructRulesForType("intermediate_event_catch_none", IntermediateBoundaryEventRules()));
        _rules.AddRange(ConstructRulesForType("intermediate_event_catch_none", IntermediateBoundaryEventNonInterruptingRules()));
        // Added without ConstructRulesForType, so these two rules carry no BaseType check and keep
        // only two and one conditions, which places them after every base-typed rule that has more
        // conditions.
        _rules.AddRange(LinkEventOverrideRules());

        // Tasks
        _rules.AddRange(ConstructRulesForType("task", TaskRules()));

        // Gateways
        _rules.AddRange(ConstructRulesForType("gateway_xor", GatewayRules()));

        // Sub-processes
        _rules.AddRange(ConstructRulesForType("sub_process_collapsed", SubProcessRules()));
        // Both sub-process groups have a BoundaryCall rule mapping to callActivity; only the
        // BaseType condition, collapsed versus plain sub_process, tells them apart.
        _rules.AddRange(ConstructRulesForType("sub_process", SubProcessExpandedRules()));

        // Pool
        _rules.AddRange(ConstructRulesForType("horizontalRoad", PoolRules()));

        // Endgame Sort:
        _rules = _rules.OrderByDescending(r => r.Conditions.Count).ToList();
    }

    /// <summary>
    /// Precedence comes from the constructor's sort. OrderByDescending is a stable sort, so rules
    /// with equal condition counts stay in the order they were added. For example, a start event
    /// shape carrying both Message and Timer actions yields start_event_message, because that
    /// two-condition rule was added before the timer rule.
    /// </summary>
    public string AssignType(Shape shape)
    {
        // If no rule accepts the shape, it keeps its BaseType; a task shape with none of the
        // listed actions stays "task".
        return _rules.FirstOrDefault(rule => rule.ConditionsMatch(shape))?.ShapeType ?? shape.BaseType;
    }

    /// <summary>
    /// Appends a BaseType equality check to each rule's Conditions and returns the same list, so
    /// each rule from here has one more condition than its factory gave it. The factories build new
    /// lists on every call, so no rule object is shared between groups.
    /// </summary>
    private static List<ShapeTypeRule> ConstructRulesForType(string baseType, List<ShapeTypeRule> rules)
    {
        foreach (ShapeTypeRule rule in rules)
        {
            // The lambda captures this call's baseType, so each group compares against its own
            // string.
            rule.Conditions.Add(shape => shape.BaseType == baseType);
        }

        return rules;
    }

    private static List<ShapeTypeRule> StartEventRules() =>
    [
        new ShapeTypeRule([(shape) => shape.CheckedAction("Message")], "start_event_message"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Timer")], "start_event_timer"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Conditional")], "start_event_condition"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Signal")], "start_event_signal"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Multiple")], "start_event_complex"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("ParallelMultiple")], "start_event_parallel_complex")
    ];

    private static List<ShapeTypeRule> StartEventNonInterruptingRules()
    {
        // A local predicate placed first in each rule; with the base check added, each of these
        // rules has three conditions.
        bool IsNonInterrupting(Shape shape) => shape.CheckedAction("StartNonInterrupting");

        return
        [
            new ShapeTypeRule([IsNonInterrupting, (shape) => shape.CheckedAction("Message")], "start_non_interrupting_event_message"),
            new ShapeTypeRule([IsNonInterrupting, (shape) => shape.CheckedAction("Timer")], "start_non_interrupting_event_timer"),
            new ShapeTypeRule([IsNonInterrupting, (shape) => shape.CheckedAction("Escalation")], "start_non_interrupting_event_escalation"),
            new ShapeTypeRule([IsNonInterrupting, (shape) => shape.CheckedAction("Conditional")], "start_non_interrupting_event_condition"),
            new ShapeTypeRule([IsNonInterrupting, (shape) => shape.CheckedAction("Signal")], "start_non_interrupting_event_signal"),
            new ShapeTypeRule([IsNonInterrupting, (shape) => shape.CheckedAction("Multiple")], "start_non_interrupting_event_complex"),
            new ShapeTypeRule([IsNonInterrupting, (shape) => shape.CheckedAction("ParallelMultiple")], "start_non_interrupting_event_parallel_complex")
        ];
    }

    /// <summary>
    /// Only the escalation rule checks that StartNonInterrupting is absent. The error and
    /// compensation rules keep the plain two conditions and rank with the other two-condition
    /// rules, after those from StartEventRules.
    /// </summary>
    private static List<ShapeTypeRule> StartEventInterruptingRules()
    {
        static bool IsNonInterrupting(Shape shape) => shape.CheckedAction("StartNonInterrupting");

        return
        [
            new ShapeTypeRule([(shape) => !IsNonInterrupting(shape), (shape) => shape.CheckedAction("Escalation")], "start_interrupting_event_escalation"),
            new ShapeTypeRule([(shape) => shape.CheckedAction("Error")], "start_interrupting_event_error"),
            new ShapeTypeRule([(shape) => shape.CheckedAction("Compensation")], "start_interrupting_event_compensation")
        ];
    }

    /// <summary>
    /// Single-action rules with two conditions each after the base check; a shape carrying several
    /// of these actions gets the first one listed here.
    /// </summary>
    private static List<ShapeTypeRule> EndEventRules() =>
    [
        new ShapeTypeRule([(shape) => shape.CheckedAction("Message")], "end_event_message"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Escalation")], "end_event_escalation"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Error")], "end_event_error"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Cancel")], "end_event_cancel"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Compensation")], "end_event_compensation"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Signal")], "end_event_signal"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Multiple")], "end_event_complex"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Terminate")], "end_event_terminate")
    ];

    /// <summary>
    /// Catch rules lose to the throw and boundary rules for the same action, because those have one
    /// more condition.
    /// </summary>
    private static List<ShapeTypeRule> IntermediateCatchEventRules() =>
    [
        new ShapeTypeRule([(shape) => shape.CheckedAction("Message")], "intermediate_event_catch_message"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Timer")], "intermediate_event_catch_timer"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Conditional")], "intermediate_event_catch_condition"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Link")], "intermediate_event_catch_link"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Signal")], "intermediate_event_catch_signal"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Multiple")], "intermediate_event_catch_complex"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("ParallelMultiple")], "intermediate_event_catch_parallel_complex")
    ];

    private static List<ShapeTypeRule> IntermediateThrowEventRules()
    {
        // Throw rules need IntermediateThrowing as well as the action, three conditions in all.
        bool IsThrowing(Shape shape) => shape.CheckedAction("IntermediateThrowing");

        return
        [
            new ShapeTypeRule([IsThrowing, (shape) => shape.CheckedAction("Message")], "intermediate_event_throw_message"),
            new ShapeTypeRule([IsThrowing, (shape) => shape.CheckedAction("Escalation")], "intermediate_event_throw_escalation"),
            new ShapeTypeRule([IsThrowing, (shape) => shape.CheckedAction("Link")], "intermediate_event_throw_link"),
            new ShapeTypeRule([IsThrowing, (shape) => shape.CheckedAction("Compensation")], "intermediate_event_throw_compensation"),
            new ShapeTypeRule([IsThrowing, (shape) => shape.CheckedAction("Signal")], "intermediate_event_throw_signal"),
            new ShapeTypeRule([IsThrowing, (shape) => shape.CheckedAction("Multiple")], "intermediate_event_throw_complex")
        ];
    }

    /// <summary>
    /// Pairs the throw and catch link mappings with no BaseType condition. The throw rule has two
    /// conditions and sorts ahead of the one-condition catch rule, so a Link shape that also has
    /// IntermediateThrowing is checked against the throw mapping first.
    /// </summary>
    private static List<ShapeTypeRule> LinkEventOverrideRules()
    {
        bool IsThrowing(Shape shape) => shape.CheckedAction("IntermediateThrowing");

        return
        [
            new ShapeTypeRule([IsThrowing, (shape) => shape.CheckedAction("Link")], "intermediate_event_throw_link"),
            new ShapeTypeRule([(shape) => shape.CheckedAction("Link")], "intermediate_event_catch_link"),
        ];
    }

    private static List<ShapeTypeRule> IntermediateBoundaryEventRules()
    {
        // A shape counts as a boundary event whenever BoundaryHostId has a value; no action flag
        // is checked for this.
        bool IsBoundary(Shape shape) => shape.BoundaryHostId.HasValue;

        return
        [
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Message")], "boundary_event_message"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Timer")], "boundary_event_timer"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Escalation")], "boundary_event_escalation"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Conditional")], "boundary_event_condition"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Error")], "boundary_event_error"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Cancel")], "boundary_event_cancel"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Compensation")], "boundary_event_compensation"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Signal")], "boundary_event_signal"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("Multiple")], "boundary_event_complex"),
            new ShapeTypeRule([IsBoundary, (shape) => shape.CheckedAction("ParallelMultiple")], "boundary_event_parallel_complex")
        ];
    }

    private static List<ShapeTypeRule> IntermediateBoundaryEventNonInterruptingRules()
    {
        bool IsBoundary(Shape shape) => shape.BoundaryHostId.HasValue;
        // Uses IntermediateNonInterrupting, a different action name from the StartNonInterrupting
        // flag checked for start events.
        bool IsNonInterrupting(Shape shape) => shape.CheckedAction("IntermediateNonInterrupting");

        return
        [
            new ShapeTypeRule([IsBoundary, IsNonInterrupting, (shape) => shape.CheckedAction("Message")], "boundary_non_interrupting_event_message"),
            new ShapeTypeRule([IsBoundary, IsNonInterrupting, (shape) => shape.CheckedAction("Timer")], "boundary_non_interrupting_event_timer"),
            new ShapeTypeRule([IsBoundary, IsNonInterrupting, (shape) => shape.CheckedAction("Escalation")], "boundary_non_interrupting_event_escalation"),
            new ShapeTypeRule([IsBoundary, IsNonInterrupting, (shape) => shape.CheckedAction("Conditional")], "boundary_non_interrupting_event_condition"),
            new ShapeTypeRule([IsBoundary, IsNonInterrupting, (shape) => shape.CheckedAction("Signal")], "boundary_non_interrupting_event_signal"),
            new ShapeTypeRule([IsBoundary, IsNonInterrupting, (shape) => shape.CheckedAction("Multiple")], "boundary_non_interrupting_event_complex"),
            new ShapeTypeRule([IsBoundary, IsNonInterrupting, (shape) => shape.CheckedAction("ParallelMultiple")], "boundary_non_interrupting_event_parallel_complex")
        ];
    }

    /// <summary>
    /// Each rule matches one task marker action; as two-condition rules they are tried in this
    /// listed order, so the earliest matching marker wins.
    /// </summary>
    private static List<ShapeTypeRule> TaskRules() =>
    [
        new ShapeTypeRule([(shape) => shape.CheckedAction("Service")], "serviceTask"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Send")], "sending_message_activity"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Receive")], "receiving_message_activity"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("User")], "userTask"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Manual")], "manualTask"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("BusinessRule")], "businessRuleTask"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Script")], "scriptTask")
    ];

    /// <summary>
    /// ExclusiveDataWithMarker maps to gateway_xor, the same string as the base type, so for such a
    /// shape the result equals the fallback.
    /// </summary>
    private static List<ShapeTypeRule> GatewayRules() =>
    [
        new ShapeTypeRule([(shape) => shape.CheckedAction("ExclusiveDataWithMarker")], "gateway_xor"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Inclusive")], "gateway_or"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Parallel")], "gateway_parallel"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("Complex")], "gateway_complex"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("ExclusiveEvent")], "gateway_eventbased")
    ];

    private static List<ShapeTypeRule> SubProcessRules() =>
    [
        new ShapeTypeRule([(shape) => shape.CheckedAction("BoundaryCall")], "callActivity")
    ];

    private static List<ShapeTypeRule> SubProcessExpandedRules() =>
    [
        new ShapeTypeRule([(shape) => shape.CheckedAction("Transaction")], "transaction"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("BoundaryCall")], "callActivity"),
        new ShapeTypeRule([(shape) => shape.CheckedAction("BoundaryEvent")], "event_sub_process")
    ];

    /// <summary>
    /// Turns a horizontalRoad base into verticalRoad when UncheckedUserProperty("HeadingSide")
    /// returns true for the shape.
    /// </summary>
    private static List<ShapeTypeRule> PoolRules() =>
    [
        new ShapeTypeRule([(shape) => shape.UncheckedUserProperty("HeadingSide")], "verticalRoad")
    ];
}
