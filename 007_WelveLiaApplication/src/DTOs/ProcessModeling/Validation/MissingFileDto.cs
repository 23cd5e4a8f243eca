namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

/// <summary>
/// A file referenced by the model for which no current record was found. FileId, PropertyId and
/// NodeId locate the reference, while IndexInList stays null when there is no list position.
/// </summary>
public sealed record MissingFileDto
{
    /// <summary>ID файла в RowData/FileEntity.</summary>
    public required Guid FileId { get; init; }

    /// <summary>Название файла.</summary>
    public required string FileName { get; init; }

    /// <summary>Расширение файла (для отображения при необходимости).</summary>
    public string? Extension { get; init; }
    
    /// <summary>ID свойства.</summary>
    public required Guid PropertyId { get; init; }

    /// <summary>ID узла модели.</summary>
    public required Guid NodeId { get; init; }
    
    /// <summary>
    /// Индекс в списке свойств узла (0..n).
    /// Если запись не вложена, обычно совпадает с IndexInList узла.
    /// Для вложенной записи — тоже оригинальный индекс.
    /// </summary>
    public int? IndexInList { get; init; }

    /// <summary>
    /// Название свойства.
    /// </summary>
    public string? PropertyName { get; init; }
}
