namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Required init-only strings; every initializer must set both Type and DisplayName.
/// </summary>
public sealed record UnavailableElementTypeDto
{
    /// <summary>Тип элемента (aris_All_Element.Type или aris_Attribute_Ref.TargetTypeId).</summary>
    public required string Type { get; init; }

    /// <summary>Человекочитаемое название типа.</summary>
    public required string DisplayName { get; init; }
}
