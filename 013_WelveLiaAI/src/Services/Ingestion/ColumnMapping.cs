namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Маппинг колонок источника на роли событийного лога.
/// </summary>
public sealed record ColumnMapping(
    string CaseIdColumn,
    string ActivityColumn,
    string TimestampColumn,
    string? EndTimestampColumn = null,
    string? ResourceColumn = null,
    IReadOnlyList<ObjectColumnMapping>? ObjectColumns = null);
