namespace WelveLia.AI.Services.Ingestion;

/// <summary>
/// Upsert объектных колонок процесса в ObjectTypeColumns.
/// </summary>
public interface IObjectTypeColumnUpserter
{
    /// <summary>
    /// Scoped to one business process. sourceSystemTag and ownerUserId are required.
    /// </summary>
    Task<ObjectColumnUpsertResult> UpsertAsync(
        Guid businessProcessId,
        IReadOnlyList<ObjectColumnMapping> objectColumns,
        string sourceSystemTag,
        Guid ownerUserId,
        CancellationToken cancellationToken = default);
}
