/*
 * Records for an AI block that shows a list of labelled steps, each with a free-form status
 * string, and an optional title.
 */
namespace WelveLia.Application.DTOs.Intelligence;

public sealed record ProgressBlock : AiBlock
{
    public required IReadOnlyList<ProgressStep> Steps { get; init; }

    public string? Title { get; init; }
}

public sealed record ProgressStep
{
    public required string Label { get; init; }

    public required string Status { get; init; }
}
