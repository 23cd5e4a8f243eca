namespace WelveLia.Application.DTOs.ProcessModeling.Map;

/// <summary>
/// Both members are required, so even an empty list must be set explicitly.
/// </summary>
public sealed record MapLevelChangeWarningDto
{
    /// <summary>Типы элементов, которые недоступны на целевом уровне.</summary>
    public required IReadOnlyList<UnavailableElementTypeDto> UnavailableElementTypes { get; init; }

    /// <summary>Дочерние процессы будут отсоединены от дерева.</summary>
    public required bool WillDetachChildrenFromTree { get; init; }
}
