namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Детерминированный автомаппинг колонок без вызова модели. Распознаёт типовые русские и английские
/// заголовки выгрузок и событийных логов.
/// </summary>
public static class ColumnAutoDetector
{
    /// <summary>
    /// Synonym order is match priority: each synonym is tried against all headers before the next
    /// one, so "case_id" wins over a generic "id" wherever either sits among the headers.
    /// </summary>
    private static readonly string[] CaseIdSynonyms =
    {
        "case_id", "caseid", "case id", "case:concept:name", "case", "id", "номер"
    };

    private static readonly string[] ActivitySynonyms =
    {
        "activity", "concept:name", "event", "action", "status", "активность"
    };

    /// <summary>
    /// "start_timestamp" comes first, so a log holding both it and "timestamp" takes the start
    /// column as TimestampColumn.
    /// </summary>
    private static readonly string[] TimestampSynonyms =
    {
        "start_timestamp", "time:timestamp", "timestamp", "start_time", "datetime", "time", "date",
        "дата"
    };

    private static readonly string[] EndTimestampSynonyms =
    {
        "end_timestamp", "end_time", "complete_timestamp", "end"
    };

    private static readonly string[] ResourceSynonyms =
    {
        "resource", "org:resource", "performer", "actor", "user", "исполнитель"
    };

    /// <summary>
    /// Подбирает маппинг по заголовкам. Синонимы перебираются в порядке списка, для каждого ищется
    /// первый заголовок, совпадающий с ним без учёта регистра и пробелов по краям.
    /// Если одна из трёх обязательных ролей не найдена или одна колонка досталась нескольким ролям,
    /// бросает InvalidOperationException.
    /// </summary>
    public static ColumnMapping Detect(IReadOnlyList<string> headers)
    {
        string? caseIdColumn = FindColumn(headers, CaseIdSynonyms);
        string? activityColumn = FindColumn(headers, ActivitySynonyms);
        string? timestampColumn = FindColumn(headers, TimestampSynonyms);
        string? endTimestampColumn = FindColumn(headers, EndTimestampSynonyms);
        string? resourceColumn = FindColumn(headers, ResourceSynonyms);

        // Only case, activity and timestamp are required; end time and performer stay null when
        // not found.
        var missing = new List<string>();
        if (caseIdColumn is null)
        {
            missing.Add("case_id");
        }

        if (activityColumn is null)
        {
            missing.Add("activity");
        }

        if (timestampColumn is null)
        {
            missing.Add("timestamp");
        }

        if (missing.Count > 0)
        {
            // An empty header list gives "[]" here, with all three roles reported missing.
            string found = string.Join(", ", headers.Select(header => "'" + header + "'"));
            string missingNames = string.Join(", ", missing);
            throw new InvalidOperationException(
                $"Не удалось определить обязательные колонки: {missingNames}. " +
                $"Найденные заголовки: [{found}]. " +
                $"Ожидаемые имена для case_id: {string.Join("/", CaseIdSynonyms)}, " +
                $"activity: {string.Join("/", ActivitySynonyms)}, " +
                $"timestamp: {string.Join("/", TimestampSynonyms)}");
        }

        // Роли ищутся независимо, поэтому одна колонка может совпасть с синонимами нескольких ролей.
        var duplicates = new[] { caseIdColumn, activityColumn, timestampColumn, endTimestampColumn, resourceColumn }
            .Where(column => column is not null)
            .ToList()
            .GroupBy(column => column, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToList();
        // Grouping ignores case, so headers that differ only in letter case count as one column
        // here.
        if (duplicates.Count > 0)
        {
            throw new InvalidOperationException(
                $"Колонка '{string.Join("', '", duplicates)}' назначена нескольким полям маппинга. " +
                $"Проверьте заголовки.");
        }

        // The null-forgiving operators hold because any missing required role has already thrown
        // above.
        return new ColumnMapping(
            CaseIdColumn: caseIdColumn!,
            ActivityColumn: activityColumn!,
            TimestampColumn: timestampColumn!,
            EndTimestampColumn: endTimestampColumn,
            ResourceColumn: resourceColumn);
    }

    /// <summary>
    /// Ищет первый заголовок, который после Trim равен одному из синонимов без учёта регистра;
    /// синонимы перебираются в порядке списка. Только полное совпадение.
    /// </summary>
    private static string? FindColumn(IReadOnlyList<string> headers, string[] synonyms)
    {
        // Returns the header as written in the source, untrimmed, so the mapping keeps the
        // original column name.
        foreach (string synonym in synonyms)
        {
            string? exact = headers.FirstOrDefault(candidate =>
                string.Equals(candidate.Trim(), synonym, StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                return exact;
            }
        }

        return null;
    }
}
