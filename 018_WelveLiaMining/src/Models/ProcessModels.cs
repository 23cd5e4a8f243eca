/*
 * Enumerations shared across the mining models: process-tree operators, cycle kinds, period
 * granularity and scope modes, alignment move types, DFG diff states, conformance element states
 * and BPMN node types.
 */
namespace WelveLia.Mining.Models;

public enum ProcessTreeOperator
{
    Sequence,
    ExclusiveChoice,
    Parallel,
    Loop,
}
public enum CycleKind
{
    /// <summary>
    /// None is value 0, the default for an unset CycleKind.
    /// </summary>
    None,
    SelfLoop,
    ShortLoop,
    LongLoop,
    ActivityLoop,
    MultiActivityLoop,
    Rework,
    LongRunning,
    RepeatedPair,
    TwoProcess,
    Triangle,
}

public enum PeriodGranularity
{
    Day,
    Week,
    Month,
}

public enum PeriodScopeMode
{
    EventWindow,
    Contained,
    Intersecting,
    Started,
    Completed,
    All,
    // Names the AI part and the server use for their own period rules (selector, lens, replay, comparison).
    Case, Overlap, Start, Finish, Created, TimestampOnly, ActivityAnchored, FullSpan, SinglePeriod, Batch,
    Interaction, Observed, Stable, Calendar, EntireCase, None, Exact, Spanning,
}

public enum AlignmentMoveType
{
    Sync,
    LogMove,
    ModelMove,
}

public enum DfgDiffStatus
{
    Changed,
    Added,
    Removed,
}

public enum ConformanceElementStatus
{
    /// <summary>
    /// As the first member, Unknown is value 0 and therefore what an unset ConformanceElementStatus
    /// holds.
    /// </summary>
    Unknown,
    Fit,
    Skip,
    Extra,
    OrderViolation,
}

public enum BpmnNodeType
{
    Task,
    ExclusiveGateway,
    ParallelGateway,
    StartEvent,
    EndEvent,
}
