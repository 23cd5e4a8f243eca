/*
 * Response block reporting one insight with required severity, title and description, plus
 * optional category and metric.
 */
namespace WelveLia.Application.DTOs.Intelligence;

public sealed record InsightBlock : AiBlock
{
    /// <summary>
    /// Named value for Category, which is otherwise free text and may be null.
    /// </summary>
    public const string MapNotesCategory = "mapNotes";

    public string? Category { get; init; }
    public required string Severity { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public InsightMetric? Metric { get; init; }
}
