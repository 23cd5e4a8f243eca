/*
 * Immutable insight card; all four string members are required, so each must be set when created.
 */
namespace WelveLia.Application.DTOs.Intelligence
{
    public sealed record InsightCardDto
    {
        public required string Id { get; init; }
        public required string Severity { get; init; }
        public required string Title { get; init; }
        public required string Description { get; init; }
    }
}
