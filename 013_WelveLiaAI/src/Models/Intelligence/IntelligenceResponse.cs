using System;
using System.Collections.Generic;
using Microsoft.Extensions.AI;
using WelveLia.Application.DTOs.Intelligence;

namespace WelveLia.AI.Models.Intelligence;

/// <summary>
/// Final response returned from the intelligence orchestrator.
/// </summary>
public sealed class IntelligenceResponse
{
    /// <summary>
    /// Required even when DataBlocks carry the result.
    /// </summary>
    public required string            Message            { get; init; }
    public Guid?                      DiscoveryContextId { get; init; }
    /// <summary>
    /// Unlike the request context's lists, these have no empty default and may be null, so
    /// consumers must handle both null and empty.
    /// </summary>
    public IReadOnlyList<SuggestedAction>? SuggestedActions { get; init; }
    public IReadOnlyList<PanelUpdate>? PanelUpdates         { get; init; }

    /// <summary>
    /// Structured result blocks produced by deterministic intent builders and tools.
    /// When non-empty, the client renders these as rich cards in addition to
    /// (or instead of) the prose in <see cref="Message"/>.
    /// </summary>
    public IReadOnlyList<AiBlock>?    DataBlocks         { get; init; }

    /// <summary>True when this turn was answered by a deterministic intent builder without invoking the LLM.</summary>
    public bool WasHandledDeterministically { get; init; }

    /// <summary>Intermediate tool-call and tool-result turns (not including the final assistant reply).</summary>
    public IReadOnlyList<ChatMessage>? IntermediateMessages { get; init; }
}
