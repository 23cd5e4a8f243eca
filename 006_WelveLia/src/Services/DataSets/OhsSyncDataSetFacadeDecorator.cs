/*
 * Runs a related-data sync for the org-structure hierarchy before each row or skeleton change,
 * then passes the same call on unchanged to the wrapped facade. Each method begins a transaction
 * on the shared unit of work and runs the matching sync method inside it. If the sync throws, the
 * transaction is rolled back, the exception is rethrown, and the inner facade is never called. If
 * the sync succeeds, the transaction is not committed here, and the inner call runs afterwards.
 */
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Allocation;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Services.DataSets;

/// <summary>
/// DataSet ведённый из OHS иерархии должен синхронизировать связанные данные
/// со структурой OHS иерархии. Этот декоратор перехватывает изменение/удаление строк
/// OHS-таблицы и удаление OrgStructSkeleton и запускает OHS-sync в транзакции перед
/// самой мутацией; при ошибке синхронизации транзакция откатывается.
/// </summary>
public sealed class OhsSyncDataSetFacadeDecorator : IOhsRowMutationFacade
{
    /// <summary>
    /// The facade that performs the real mutation; every method calls it last, and only after a
    /// successful sync.
    /// </summary>
    private readonly IOhsRowMutationFacade _inner;
    private readonly IOhsRelatedDataSyncService _syncService;
    private readonly IUnitOfWork _unitOfWork;

    public OhsSyncDataSetFacadeDecorator(
        IOhsRowMutationFacade inner,
        IOhsRelatedDataSyncService syncService,
        IUnitOfWork unitOfWork)
    {
        _inner = inner;
        _syncService = syncService;
        _unitOfWork = unitOfWork;
    }

    public async Task DeleteOrgStructSkeletonAsync(CancellationToken cancellationToken)
    {
        // This method has no data-set type check, so the transaction and sync run on every call.
        await _unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            await _syncService.SyncOnDeleteOrgStructureAsync(cancellationToken);
        }
        catch
        {
            // Rollback runs only for failures in the sync step; the bare throw keeps the original
            // exception and stack trace.
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
        await _inner.DeleteOrgStructSkeletonAsync(cancellationToken);
    }

    public async Task UpdateRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        DataSetType dataSetType,
        List<Dictionary<string, string>>? oldPrimaryKeys,
        CancellationToken cancellationToken)
    {
        // Only OrgStructure data sets are synced; for any other type, no transaction is begun and
        // the call goes straight to the inner facade.
        if (dataSetType == DataSetType.OrgStructure)
        {
            await _unitOfWork.BeginTransactionAsync(cancellationToken);
            try
            {
                // The row data and the old keys are passed to the sync as received; oldPrimaryKeys
                // may be null.
                await _syncService.SyncOnUpdateRowsAsync(dataSetId, rowsData, oldPrimaryKeys, cancellationToken);
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }
        await _inner.UpdateRowsAsync(dataSetId, rowsData, dataSetType, oldPrimaryKeys, cancellationToken);
    }

    public async Task DeleteRowsAsync(
        Guid dataSetId,
        List<string> keysToDelete,
        DataSetType dataSetType,
        CancellationToken cancellationToken)
    {
        // Same gate as in UpdateRowsAsync: keys for a non-OrgStructure data set skip the sync and
        // the transaction.
        if (dataSetType == DataSetType.OrgStructure)
        {
            await _unitOfWork.BeginTransactionAsync(cancellationToken);
            try
            {
                await _syncService.SyncOnDeleteRowsAsync(dataSetId, keysToDelete, cancellationToken);
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }
        await _inner.DeleteRowsAsync(dataSetId, keysToDelete, dataSetType, cancellationToken);
    }

    public async Task DeleteAllRowsAsync(
        Guid dataSetId,
        DataSetType dataSetType,
        CancellationToken cancellationToken)
    {
        // The sync gets only the data-set id, because all rows of that set are about to be
        // removed.
        if (dataSetType == DataSetType.OrgStructure)
        {
            await _unitOfWork.BeginTransactionAsync(cancellationToken);
            try
            {
                await _syncService.SyncOnDeleteAllRowsAsync(dataSetId, cancellationToken);
            }
            catch
            {
                await _unitOfWork.RollbackTransactionAsync(cancellationToken);
                throw;
            }
        }
        await _inner.DeleteAllRowsAsync(dataSetId, dataSetType, cancellationToken);
    }

    /// <summary>
    /// Unlike the other row methods, this one takes no data-set type and always syncs before
    /// deleting.
    /// </summary>
    public async Task DeleteCompositePkRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, string>> keysToDelete,
        CancellationToken cancellationToken)
    {
        await _unitOfWork.BeginTransactionAsync(cancellationToken);
        try
        {
            await _syncService.SyncOnDeleteCompositePkRowsAsync(dataSetId, keysToDelete, cancellationToken);
        }
        catch
        {
            await _unitOfWork.RollbackTransactionAsync(cancellationToken);
            throw;
        }
        await _inner.DeleteCompositePkRowsAsync(dataSetId, keysToDelete, cancellationToken);
    }
}
