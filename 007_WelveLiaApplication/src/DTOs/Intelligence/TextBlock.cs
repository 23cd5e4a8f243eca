/*
 * Response block carrying one required piece of text content.
 */
namespace WelveLia.Application.DTOs.Intelligence;

public sealed record TextBlock : AiBlock
{
    public required string Content { get; init; }
}
