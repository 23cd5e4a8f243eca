/*
 * Serves the download wizard with two independent checks. One returns a page of cached source
 * query rows together with the total row count of that source. The other tells whether a file
 * name's extension fits the chosen data source type. GetPagedQueryData calls the cache service
 * twice: once for the page and then once for the source config.
 */
using WelveLia.DTOs.Core.DownloadWizard;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.InputModels.DownloadWizard;
using WelveLia.SerializationTypes;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Operations;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Services.DownloadWizard;

public class DownloadWizardService : IDownloadWizardService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly IFilesWithCacheService _filesWithCacheService;

    public DownloadWizardService(PSDatabaseContext dbContext, IFilesWithCacheService filesWithCacheService)
    {
        _dbContext = dbContext;
        _filesWithCacheService = filesWithCacheService;
    }

    public async Task<OperationResult<QueryDataPagedDTO>> GetPagedQueryData(GetPagedFileDataRequest request)
    {
        var queryData = await _filesWithCacheService.GetSourceQueryDataPaged(request);

        // TotalCount comes from the cached source config's TotalRows rather than from the size of
        // the returned page.
        var sourceData = await _filesWithCacheService.GetSourceConfig(request.CacheSourceConfigName);
        return new OperationResult<QueryDataPagedDTO>(new ()
        {
            QueryData = queryData,
            TotalCount = sourceData.TotalRows
        });
    }

    public async Task<bool> CheckFileExtensions(string nameWithExtension, DataSourceType fileType)
    {
        // The switch has no default arm, so any DataSourceType other than Excel or CSV throws a
        // SwitchExpressionException here.
        string[] extensions = fileType switch
        {
            DataSourceType.Excel => [".xls", ".xlsx"],
            DataSourceType.CSV => [".csv"],
        };

        // The extension includes the dot and is compared case-insensitively, so ".XLSX" does
        // match.
        return extensions.Contains(Path.GetExtension(nameWithExtension), StringComparer.OrdinalIgnoreCase);
    }
}
