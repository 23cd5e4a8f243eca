using WelveLia.AI.Models.Intelligence;

namespace WelveLia.ApiControllers.Intelligence.Dto;

/// <summary>Request to interpret a graph-analysis utterance into a <see cref="WelveLia.AI.Models.Intelligence.GraphIntent"/>.</summary>
/// <param name="BusinessProcessId">The catalog process the user is analyzing; drives tenant resolution.</param>
/// <param name="Utterance">The user's question or command (free text, non-empty).</param>
/// <param name="Snapshot">
/// The user's current explorer state verbatim. The interpreter treats every non-empty snapshot
/// field as authoritative and only fills the unanchored ones, so no reset context is needed from
/// the client.
/// </param>
/// <param name="AvailableObjectTypes">
/// Object types active on the process right now. Lets the model resolve "this object type"
/// deictics to a concrete value when the analyst is viewing one, and gives it the vocabulary
/// for an explicit object-type switch. May be empty.
/// </param>
/// <param name="DataSpanStart">Start of the process's recorded event-data span (UTC); the fallback window anchor for timeframe extremities.</param>
/// <param name="DataSpanEnd">End of the process's recorded event-data span (UTC).</param>
/// <param name="AvailableAttributeColumns">
/// The event-level columns the graph's Attribute sources can draw on: attributes declared
/// on the active object types (normalized, producer channel excluded) followed by the PM-scoped
/// custom columns, matching what the graph page offers. Lets the model resolve value and
/// comparison requests to a concrete column. May be empty.
/// </param>
public sealed record GraphIntentRequest(
    Guid BusinessProcessId,
    string Utterance,
    GraphSnapshot Snapshot,
    IReadOnlyList<string> AvailableObjectTypes,
    string DataSpanStart,
    string DataSpanEnd,
    IReadOnlyList<string>? AvailableAttributeColumns = null,
    Guid ContextId = default,
    string? TargetObjectType = null);
