using WelveLia.AI.Models.Discovery;

namespace WelveLia.AI.Services.Identity;

/// <summary>
/// Область разрешения ресурсов: источник ingestion-процесса (тег внешней системы), а не
/// отдельный ingestion-job; без тега — per ingestion-job.
/// </summary>
public static class ResourceSourceScope
{
    /// <summary>sourceSystem = обрезанный тег источника, контекст = «global»; без тега — per ingestion-job.</summary>
    public static (string SourceSystem, string ContextKey) Resolve(IngestionJobMetadata metadata)
    {
        // A tag made only of whitespace counts as missing.
        if (!string.IsNullOrWhiteSpace(metadata.SourceSystemTag))
        {
            // All jobs whose tags are equal after trimming share one scope, so " X " and "X"
            // resolve together.
            return (metadata.SourceSystemTag.Trim(), "global");
        }

        // Without a tag, each job gets its own source and context, so nothing is shared between
        // jobs.
        return ($"ingestion:{metadata.JobId}", metadata.JobId.ToString());
    }
}
