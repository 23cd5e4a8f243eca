namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

/// <summary>
/// IsValid and TotalInvalidCount are recomputed from both lists on each read. Both lists must be
/// non-null, or these members throw.
/// </summary>
public sealed record FileValidationResultDto
{
    /// <summary>Список отсутствующих файлов.</summary>
    public required List<MissingFileDto> MissingFiles { get; init; }

    /// <summary>Список изменённых файлов.</summary>
    public required List<ChangedFileDto> ChangedFiles { get; init; }

    /// <summary>True, если нет ни отсутствующих, ни изменённых файлов.</summary>
    public bool IsValid => MissingFiles.Count == 0 && ChangedFiles.Count == 0;

    /// <summary>Общее количество недействительных записей.</summary>
    public int TotalInvalidCount => MissingFiles.Count + ChangedFiles.Count;
    
    /// <summary>
    /// Each access builds a new instance with its own lists, so adding to one result never changes
    /// another.
    /// </summary>
    public static FileValidationResultDto Empty => new()
    {
        MissingFiles = [],
        ChangedFiles = []
    };
}
