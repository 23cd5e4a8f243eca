/*
 * Outcome of an AI operation: message text, a completion flag and a list of process-model sources.
 */
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;

namespace WelveLia.AI.Models.Interaction;

public sealed record AiOperationResult(
    string Message,
    bool IsComplete,
    IReadOnlyList<ProcessModelSource> Sources);
