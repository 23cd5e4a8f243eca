/*
 * Immutable record holding one ordered audit entry of an agent run, with an optional JSON payload.
 */
using System.Text.Json.Nodes;

namespace WelveLia.ApiControllers.Ai;

public sealed record AgentRunAuditEntryDto(
    int Sequence,
    DateTime Timestamp,
    string EntryType,
    string? ToolName,
    string? ModelId,
    string? Provider,
    JsonNode? Payload);
