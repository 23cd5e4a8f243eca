namespace WelveLia.Services.ProcessModeling.Map.Export;

/// <summary>Værdierne for én egenskabsskabelon på ét element.</summary>
public sealed record ExportPropertyValueDto(Guid ElementId, int PropertyTemplateId, IReadOnlyList<string> Values);
