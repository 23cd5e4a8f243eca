using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>Turns a job's quality summary into the empty-log check and user-facing warnings.</summary>
public static class IngestionQualityWarnings
{
    /// <summary>A log without a single case trace is empty.</summary>
    public static bool IsEmpty(IngestionQuality quality) => quality.Events == 0 || quality.Cases == 0;

    public static IReadOnlyList<string> Build(IngestionQuality quality)
    {
        var warnings = new List<string>();
        if (quality.DuplicateEvents > 0)
        {
            var samples = string.Join(", ", quality.DuplicateSamples.Take(3)
                .Select(sample => $"{sample.CaseId} / {sample.Activity} / {sample.Timestamp:yyyy-MM-dd HH:mm:ss}"));
            warnings.Add($"Найдено {quality.DuplicateEvents} повторных событий (тот же кейс, активность и время): {samples}");
        }
        if (quality.DistinctActivities == 1)
            warnings.Add("В журнале одна активность — граф процесса будет вырожденным");
        return warnings;
    }
}
