/*
 * Immutable record of one business process observability mode change, with its actor, source and
 * reason.
 */
namespace WelveLia.AI.Models.Intelligence;

public sealed record ObservabilityChangedPayload(
    Guid BusinessProcessId,
    string FromMode,
    string ToMode,
    Guid ActorUserId,
    string Source,
    string Reason,
    DateTime ChangedAt);
