namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Generic event payload shape for <c>context:*</c> events. The exact payload
/// shape per event kind is owned by the emitter; this record is the
/// recommended shape for the foundational events emitted by the landscape
/// builder agent.
/// </summary>
public sealed record ContextEventPayload(
    string Kind,
    string ModuleName,
    IReadOnlyDictionary<string, object?>? Details = null);
