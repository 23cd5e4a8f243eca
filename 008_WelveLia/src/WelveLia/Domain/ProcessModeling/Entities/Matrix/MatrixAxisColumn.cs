using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

/// <summary>
/// The property an axis reads: a property template or a system property.
/// </summary>
public sealed record MatrixAxisColumn(int? PropertyTemplateId, SystemPropertyKind? SystemProperty);
