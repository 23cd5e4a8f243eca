/*
 * Immutable positional records that group values for object type views, observability mode
 * changes, reference periods, KPI targets, and the start request and result of a business process
 * run; they hold data only, with value equality and no validation.
 */
using System.Text.Json;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// AttributeFiltersJson keeps the filters as raw JSON text, not as parsed objects.
/// </summary>
public sealed record ObjectTypeView(
    Guid Id,
    string TypeName,
    string SourceSystem,
    string IdAttribute,
    string Category,
    bool IsCaseIdentifier,
    bool IsInScope,
    string AttributeFiltersJson);

public sealed record ObservabilityChangeInput(
    string Mode,
    string? Reason,
    DateTime? AutoResumeAt);

public sealed record ReferencePeriodInput(
    string Name,
    DateTime FromUtc,
    DateTime ToUtc);

public sealed record KpiTargetsInput(IReadOnlyList<KpiTargetInput> Targets);

/// <summary>
/// ToActivity defaults to null, so callers may leave it out.
/// </summary>
public sealed record KpiTargetInput(
    string Kind,
    string Name,
    double TargetValue,
    string? Activity,
    string? ObjectType,
    string? ToActivity = null);

/// <summary>
/// MapId is nullable, so a start request can omit a map.
/// </summary>
public sealed record BusinessProcessRunStartInput(Guid? MapId);

public sealed record BusinessProcessRunStartedDto(
    Guid DiscoveryContextId,
    Guid BusinessProcessId,
    DateTime StartedAt,
    string Status,
    string TriggerSource);
