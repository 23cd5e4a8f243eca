/*
 * Describes one matrix axis with an optional property template id, an optional system property
 * kind, and an optional availability issue.
 */
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.Matrix;

public sealed record MatrixAxisDto
{
    public int? PropertyTemplateId { get; init; }
    public SystemPropertyKind? SystemProperty { get; init; }
    public PropertyAvailabilityIssue? Availability { get; init; }
}
