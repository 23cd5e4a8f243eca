namespace WelveLia.Application.DTOs.ProcessModeling.Validation;

/// <summary>
/// One record field whose stored value in RowData no longer matches the database. OldValue and
/// NewValue are untyped and may be null. At most one of ActualCatalogValue and ActualOrgStructValue
/// is expected to fit a given field, and both may be left unset. Required members must be given in
/// the object initializer.
/// </summary>
public sealed record ChangedRecordDto
{
    /// <summary>Название реестра.</summary>
    public required string DataSetName { get; init; }

    /// <summary>ID реестра (версии реестра).</summary>
    public required Guid DataSetId { get; init; }

    /// <summary>ID свойства.</summary>
    public required Guid PropertyId { get; init; }
    
    /// <summary>ID узла.</summary>
    public required Guid NodeId { get; init; }

    /// <summary>
    /// Индекс записи в списке свойств.
    /// Может совпадать с IndexInList узла, если запись не вложена.
    /// Для вложенной записи (нескольких записей в одном свойстве) — индекс соответствующей записи.
    /// </summary>
    public int? IndexInList { get; init; }

    /// <summary>Название свойства (если нужно в интерфейсе).</summary>
    public string? PropertyName { get; init; }

    /// <summary>Статус значимости.</summary>
    public required FieldSignificance Significance { get; init; }

    /// <summary>Алиас поля, ключ в RowData.</summary>
    public required string FieldAlias { get; init; }

    /// <summary>ID записи в RowData.</summary>
    public required string RowId { get; init; }

    /// <summary>
    /// Старое значение в RowData.
    /// </summary>
    public object? OldValue { get; init; }

    /// <summary>
    /// Новое (актуальное) значение из базы.
    /// </summary>
    public object? NewValue { get; init; }

    /// <summary>
    /// Актуальная запись из справочника.
    /// </summary>
    public Shared.DTOs.ProcessModeling.Properties.Catalogs.CatalogPropertyDto? ActualCatalogValue { get; init; }
    
    /// <summary>
    /// Актуальная запись из потребительского состава.
    /// </summary>
    public Shared.DTOs.ProcessModeling.Properties.OrgStructure.OrgStructurePropertyDto? ActualOrgStructValue { get; init; }
}
