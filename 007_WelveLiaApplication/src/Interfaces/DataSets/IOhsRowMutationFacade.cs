/*
 * Declares the row mutations and org-structure skeleton removal that IDataSetFacade inherits. Code
 * that needs only these operations can depend on this narrower interface. Updates take full row
 * dictionaries plus previous keys; deletes take string keys or, for composite primary keys,
 * string-valued dictionaries. DeleteAllRowsAsync needs only the data set id and type.
 */
using WelveLia.Domain.Common.Enums;

namespace WelveLia.Application.Interfaces.DataSets;

public interface IOhsRowMutationFacade
{
    Task DeleteOrgStructSkeletonAsync(CancellationToken cancellationToken);

    Task UpdateRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        DataSetType dataSetType,
        List<Dictionary<string, string>> oldPrimaryKeys,
        CancellationToken cancellationToken);

    Task DeleteRowsAsync(
        Guid dataSetId,
        List<string> keysToDelete,
        DataSetType dataSetType,
        CancellationToken cancellationToken);

    Task DeleteAllRowsAsync(
        Guid dataSetId,
        DataSetType dataSetType,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes no DataSetType, unlike the other row methods.
    /// </summary>
    Task DeleteCompositePkRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, string>> keysToDelete,
        CancellationToken cancellationToken);
}
