namespace WelveLia.AI.Services.Identity;

// Пересобирает общий OCEL после изменения маппинга сотрудников.
public interface IEmployeeOcelProjector
{
    /// <summary>
    /// Works on one business process at a time. The token has a default, so callers may omit it.
    /// </summary>
    Task RebuildAsync(Guid businessProcessId, CancellationToken cancellationToken = default);
}
