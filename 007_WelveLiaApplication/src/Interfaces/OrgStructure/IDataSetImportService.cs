/*
 * Declares importing data set rows from uploaded files. It offers a bulk import that returns
 * metrics keyed by Guid, a single-data-set import, and creating a data set together with its data.
 * Preview methods return rows for import. Org-structure imports describe the file's tables as
 * FileTableSpecification lists and have their own error check and preview.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Specifications.OHS.FileOhsTables;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using Microsoft.AspNetCore.Http;

namespace WelveLia.Application.Interfaces.OrgStructure;

public interface IDataSetImportService
{
    /// <summary>
    /// dataSetExcelComparisons is optional and comes after the token, so callers can leave it out.
    /// </summary>
    Task<Dictionary<Guid, DataSetImportMetric>> ImportDataSetsFromFile(IFormFile file,
        DataSourceType datasourceTypeId, bool isOrgStructImport, UserDto user, 
        CancellationToken cToken, DataSetExcelComparison[]? dataSetExcelComparisons = default);

    Task<DataSetImportMetricWithDependenciesFlag> CheckOrgStructureDataForErrors(string fileName,
        List<FileTableSpecification> fileDataSetsTablesData, UserDto user, bool isNeedRemoveData,
        CancellationToken cToken);

    Task<DataSetImportMetric> ImportDataSetFromFile(IFormFile file, DataSourceType datasourceTypeId, Guid dataSetId,
        bool isNeedRemoveExistData, string? cacheSourceConfigName, UserDto user, CancellationToken cToken);

    /// <summary>
    /// Works from a file name rather than an IFormFile, with skip flags keyed by string.
    /// DataSetType is written with the Domain.Common.Enums prefix because that namespace is not
    /// imported here.
    /// </summary>
    Task UploadDataSetsData(string fileName, Dictionary<string, bool> dataSetsIdToSkipImport, Domain.Common.Enums.DataSetType datasetsType, CancellationToken cToken);

    Task<Guid> ImportDataSetWithData(IFormFile file, DataSetCreateModelDto dataSetDtoToCreate,
        string cacheSourceConfigName, UserDto user, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a named tuple: the column definitions, the file rows as DataSetChangeRow, and a
    /// TotalRecords count.
    /// </summary>
    Task<(DataSetFieldDto[] DataSetColumns, DataSetChangeRow[] FileData, int TotalRecords)> GetRowsForImport(
        IFormFile file, GetRowsForImportRequest request, UserDto user, CancellationToken cancellationToken);

    Task<Dictionary<string, OrgStructureDataForImport>> GetOrgStructureRowsForImport(List<FileTableSpecification> fileDataSetsTablesData,
        GetOrgStructForImportRequest request, UserDto user, CancellationToken cancellationToken);
}
