namespace WelveLia.Shared.Models;

/// <summary>
/// An id with its display title.
/// </summary>
public record IdTitleDto<T>(T Id, string Title);
