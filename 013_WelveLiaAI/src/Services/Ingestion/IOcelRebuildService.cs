namespace WelveLia.AI.Services.Ingestion;

// Полный пересбор общего OCEL процесса.
public interface IOcelRebuildService
{
    /// <summary>
    /// Takes only the process id, and the token is optional.
    /// </summary>
    Task<OcelRebuildResult> RebuildAsync(Guid businessProcessId, CancellationToken cancellationToken = default);
}
