/*
 * Declares the write-side contract for data sets: creating, updating and deleting data sets and
 * their rows, building and removing the org-structure skeleton, and checks that a caller can run
 * on candidate values before writing them. It extends IOhsRowMutationFacade, so an implementation
 * must also supply that interface's row update and delete members. DeleteOrgStructSkeletonAsync is
 * declared in both interfaces with the same signature, so one implementation satisfies both. Every
 * member is asynchronous and takes a CancellationToken.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Interfaces.DataSets;

public interface IDataSetFacade : IOhsRowMutationFacade
{
    Task<Guid> CreateDataSetAsync(DataSetCreateModelDto model, DataSetType dataSetType, Guid creatorId, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike CreateDataSetAsync, this takes no DataSetType argument.
    /// </summary>
    Task<Guid> CreateDataSetWithRelationAsync(DataSetCreateModelDto model, Guid creatorId, CancellationToken cancellationToken);

    Task UpdateDataSetAsync(DataSetUpdateModelDto model, DataSetType dataSetType, CancellationToken cancellationToken);

    Task DeleteDataSetAsync(Guid id, DataSetType dataSetType, CancellationToken cancellationToken);

    Task<CanDeleteDataSetResponse> CanDeleteDataSetAsync(Guid id, CancellationToken cancellationToken);

    Task AddRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        DataSetType dataSetType,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns a bool, not the new identifier that the data set create methods return.
    /// </summary>
    Task<bool> CreateSkeletonAsync(CreateSkeletonDto request, Guid creatorId, CancellationToken cancellationToken);

    Task DeleteOrgStructSkeletonAsync(CancellationToken cancellationToken);

    Task<bool> CheckDataSetIsUniqueValue(CheckUniqueDataSetValueDto checkUniqueDataSetValueDto,
        DataSetType dataSetType, CancellationToken cancellationToken);

    Task<bool> CheckIsUniqueCompositePrimaryKeyValue(CheckIsUniqueCompositePrimaryKeyValueDto request,
        CancellationToken cancellationToken);

    Task<bool> CheckReferenceKeyValueExist(CheckReferenceKeyValueExistDto request,
        CancellationToken cancellationToken);

    Task<bool> CheckReferenceCompositeForeignKeyValueExist(CheckReferenceCompositeForeignKeyValueExistDto valueExistRequest,
        CancellationToken cancellationToken);

    /// <summary>
    /// value and currentRowId are typed object, so keys of any column type pass through this
    /// boundary unconverted.
    /// </summary>
    Task<bool> CheckCycleRelation(Guid fieldId, object value, object currentRowId, DataSetType dataSetType,
        CancellationToken cancellationToken);
}
