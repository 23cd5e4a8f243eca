namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Объектная колонка маппинга с именем объектного типа, к которому она относится.
/// </summary>
public sealed record ObjectColumnMapping(string Column, string TypeName);

/// <summary>
/// Голова таблицы для подсказки по маппингу: имена колонок и несколько строк-примеров.
/// </summary>
public sealed record ColumnMappingAdviceRequest(
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyDictionary<string, string>> SampleRows);

/// <summary>
/// Подсказка колонок по ролям маппинга. <c>null</c> означает, что колонка для роли не найдена.
/// </summary>
public sealed record ColumnMappingAdvice(
    string? CaseIdColumn,
    string? ActivityColumn,
    string? TimestampColumn,
    string? EndTimestampColumn,
    string? ResourceColumn,
    string? Rationale)
{
    /// <summary>
    /// Назначена ли хотя бы одна роль.
    /// </summary>
    public bool HasAnyRole =>
        CaseIdColumn is not null ||
        ActivityColumn is not null ||
        TimestampColumn is not null ||
        EndTimestampColumn is not null ||
        ResourceColumn is not null;
}

/// <summary>
/// Сырая подсказка по маппингу в том виде, в каком её вернула модель.
/// </summary>
public sealed class ColumnMappingAdviceDto
{
    /// <summary>
    /// Every role is nullable because the model may omit any of them; blank values become null in
    /// Normalize.
    /// </summary>
    public string? CaseIdColumn { get; init; }

    public string? ActivityColumn { get; init; }

    public string? TimestampColumn { get; init; }

    public string? EndTimestampColumn { get; init; }

    public string? ResourceColumn { get; init; }

    public string? Rationale { get; init; }
}

/// <summary>
/// Приводит сырую подсказку к <see cref="ColumnMappingAdvice"/>: оставляет только имена колонок,
/// существующие в источнике, и назначает каждую колонку не более чем одной роли в порядке
/// case-id → activity → timestamp → endTimestamp → resource.
/// </summary>
public static class ColumnMappingAdviceNormalizer
{
    /// <summary>
    /// Резолвит имена колонок по источнику, отбрасывает неизвестные и уже занятые.
    /// </summary>
    public static ColumnMappingAdvice Normalize(ColumnMappingAdviceDto dto, IReadOnlyList<string> columns)
    {
        // Must exist before the first ClaimColumn call, since the local function captures it.
        var taken = new HashSet<string>(StringComparer.Ordinal);

        // Call order sets priority: if the model gives one column for both case id and activity,
        // case id keeps it and activity becomes null.
        string? caseIdColumn = ClaimColumn(dto.CaseIdColumn);
        string? activityColumn = ClaimColumn(dto.ActivityColumn);
        string? timestampColumn = ClaimColumn(dto.TimestampColumn);
        string? endTimestampColumn = ClaimColumn(dto.EndTimestampColumn);
        string? resourceColumn = ClaimColumn(dto.ResourceColumn);

        string? rationale = string.IsNullOrWhiteSpace(dto.Rationale) ? null : dto.Rationale.Trim();

        return new ColumnMappingAdvice(
            CaseIdColumn: caseIdColumn,
            ActivityColumn: activityColumn,
            TimestampColumn: timestampColumn,
            EndTimestampColumn: endTimestampColumn,
            ResourceColumn: resourceColumn,
            Rationale: rationale);

        string? ClaimColumn(string? raw)
        {
            string? column = ResolveColumn(raw, columns);
            // taken compares resolved source names, so two raw spellings that resolve to the same
            // column still collide, and the later role loses.
            if (column is null || !taken.Add(column))
            {
                return null; // колонки нет в источнике или она уже занята
            }

            return column;
        }
    }

    /// <summary>
    /// Находит колонку источника: сначала точное совпадение, затем после Trim без учёта регистра.
    /// Неизвестное имя даёт <c>null</c>.
    /// </summary>
    private static string? ResolveColumn(string? raw, IReadOnlyList<string> columns)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Exact match first, so when the source holds both "Date" and "date", a suggestion of
        // "date" picks that column and not the first case-insensitive hit.
        string? exact = columns.FirstOrDefault(column => string.Equals(column, raw, StringComparison.Ordinal));
        if (exact is not null)
        {
            return exact;
        }

        string trimmed = raw.Trim();
        // Returns the source's spelling of the name, not the model's; with no match the result is
        // null.
        return columns.FirstOrDefault(column => string.Equals(column.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
    }
}
