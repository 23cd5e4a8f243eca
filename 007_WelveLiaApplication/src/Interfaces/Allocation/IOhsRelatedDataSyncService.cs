/*
 * Declares hooks that update related data after an org structure is deleted, or after a data set's
 * rows are deleted or updated.
 */
namespace WelveLia.Application.Interfaces.Allocation;

public interface IOhsRelatedDataSyncService
{
    Task SyncOnDeleteOrgStructureAsync(CancellationToken ct);
    
    Task SyncOnDeleteRowsAsync(Guid dataSetId, IReadOnlyCollection<string> deletedRowIds, CancellationToken ct);
    Task SyncOnDeleteAllRowsAsync(Guid dataSetId, CancellationToken ct);
    /// <summary>
    /// Each deleted row's composite key arrives as one dictionary mapping a key column to its
    /// value.
    /// </summary>
    Task SyncOnDeleteCompositePkRowsAsync(Guid dataSetId, IReadOnlyCollection<Dictionary<string, string>> deletedKeys, CancellationToken ct);
    Task SyncOnUpdateRowsAsync(
        Guid dataSetId,
        IReadOnlyCollection<Dictionary<string,object?>> rows,
        IReadOnlyCollection<Dictionary<string,string>> oldPrimaryKeys,
        CancellationToken ct);
}
