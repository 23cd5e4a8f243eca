namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

/// <summary>
/// One file attribute that differs from the database. Parameter holds a single name, so a file with
/// several changed attributes needs one record per attribute. Old and new values are kept as
/// strings.
/// </summary>
public sealed record ChangedFileDto
{
    /// <summary>ID файла.</summary>
    public required Guid FileId { get; init; }

    /// <summary>Название файла.</summary>
    public required string FileName { get; init; }

    /// <summary>Параметр, который изменился (название свойства, например "NumberOfFile").</summary>
    public required string Parameter { get; init; }

    /// <summary>Старое значение (в RowData).</summary>
    public string? OldValue { get; init; }

    /// <summary>Новое значение (в БД).</summary>
    public string? NewValue { get; init; }
    
    /// <summary>ID свойства.</summary>
    public required Guid PropertyId { get; init; }
    
    /// <summary>ID узла.</summary>
    public required Guid NodeId { get; init; }
    
    /// <summary>
    /// Индекс в списке свойств.
    /// </summary>
    public int? IndexInList { get; init; }
    
    /// <summary>
    /// Название свойства (если нужно в интерфейсе).
    /// </summary>
    public string? PropertyName { get; init; }

    /// <summary>
    /// Current state of the file read from the database; may be null.
    /// </summary>
    public Shared.DTOs.ProcessModeling.Properties.FileEntity.FileEntityViewModel? ActualFileValue { get; init; }
}
