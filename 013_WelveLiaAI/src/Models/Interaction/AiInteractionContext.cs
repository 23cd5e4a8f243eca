/*
 * Describes what the user asked for: an action (Chat by default), a detail level (Standard by
 * default), an optional UI culture and the targeted process maps (empty by default).
 */
using WelveLia.Application.DTOs.ProcessModeling.Snapshots;

namespace WelveLia.AI.Models.Interaction;

public sealed record AiInteractionContext
{
    public AiInteractionAction Action { get; init; } = AiInteractionAction.Chat;
    public ProcessDescriptionDetail Detail { get; init; } = ProcessDescriptionDetail.Standard;
    public string? UiCulture { get; init; }

    public IReadOnlyList<ProcessModelTarget> Maps { get; init; } = [];
}
