/*
 * Response block holding a required, read-only list of action buttons.
 */
namespace WelveLia.Application.DTOs.Intelligence;

public sealed record ActionsBlock : AiBlock
{
    public required IReadOnlyList<AiActionButton> Actions { get; init; }
}
