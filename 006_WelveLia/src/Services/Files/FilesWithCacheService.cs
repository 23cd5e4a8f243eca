/*
 * Keeps data-source configurations in a cache under GUID keys and reads data through the handler
 * that DataSetsService picks for each config's SourceType. SetSourceCache stores a config and
 * returns its key, which every other method then takes as the config name. Each read loads the
 * config first and throws ArgumentException when it is missing. Matching columns saved on the
 * config rename source columns by index, and the paged read can also drop unmatched columns.
 * ChangeCacheValue writes data under the config's SourceName, which is the same key
 * GetSourceQueryData checks for cached QueryData.
 */
using Microsoft.Extensions.Localization;
using WelveLia.Application.Common.Caching;
using WelveLia.InputModels;
using WelveLia.InputModels.DownloadWizard;
using WelveLia.SerializationTypes;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.Files;

public class FilesWithCacheService(
    ICacheService cache,
    IStringLocalizer<SharedResource> localizer,
    DataSetsService dataSetsService,
    IStringLocalizer<SharedResource> sharedLocalizer) : IFilesWithCacheService
{
    private readonly ICacheService _cache = cache;
    private readonly IStringLocalizer<SharedResource> _localizer = localizer;
    private readonly DataSetsService _dataSetsService = dataSetsService;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer = sharedLocalizer;

    /// <summary>
    /// Reuses existKey as the GUID when one is given, so Guid.Parse throws on a non-GUID string;
    /// the old entry is removed and the new data stored under the same key for five hours.
    /// </summary>
    public async Task<string> SetSourceCache<T>(CacheFileRequest<T> request, string? existKey = null)
    {
        var sourceConfigCacheKey = existKey != null ? Guid.Parse(existKey) : Guid.NewGuid();
        if (existKey != null)
            await _cache.RemoveAsync(existKey);
        
        await _cache.SetAsync(sourceConfigCacheKey.ToString(), request.SourceData, TimeSpan.FromHours(5));
        // The returned key is the GUID's standard hyphenated form, which callers pass back as the
        // config name.
        return sourceConfigCacheKey.ToString();
    }

    public async Task<string> ChangeCacheValue<T>(string cacheSourceConfigName, T data)
    {
        var cachedSourceFileConfig = await GetSourceConfig(cacheSourceConfigName)
                    ?? throw new ArgumentException(_localizer["SourceConfigNotExistInCache"]);
        // The data goes under the config's SourceName, not under the config key, for one hour;
        // GetSourceQueryData reads QueryData from this SourceName key.
        await _cache.SetAsync(cachedSourceFileConfig.SourceName, data, TimeSpan.FromHours(1));
        return cacheSourceConfigName;
    }

    public async Task ChangeSourceMatchingColumns(string cacheSourceConfigName, MatchColumn[] matchColumns)
    {
        var sourceConfig = await GetSourceConfig(cacheSourceConfigName)
                    ?? throw new ArgumentException(_localizer["SourceConfigNotExistInCache"]);
        
        sourceConfig.MatchingColumns = matchColumns;
        // The whole config is written back under its own key with the new matching columns.
        await _cache.SetAsync(cacheSourceConfigName, sourceConfig);
    }

    public async Task<QueryData> GetSourceQueryDataPaged(GetPagedFileDataRequest request)
    {
        var sourceConfig = await GetSourceConfig(request.CacheSourceConfigName)
                        ?? throw new ArgumentException(_localizer["SourceConfigNotExistInCache"]);
        
        var source = _dataSetsService.GetDataSourceHandler(sourceConfig.SourceType);
        var queryData = await source.GetDataSourceQueryResultPaged(sourceConfig.SourceName, sourceConfig.SourceParameter, sourceConfig.FirstRowIsNotHeader, request.Pager.CountOnPage, request.Pager.CurrentPage);

        // FileIndexColumn indexes the source's full column list, so renaming must happen before
        // the mapping filter below changes the indexes.
        foreach (var matchColumn in sourceConfig.MatchingColumns)
        {
            queryData.FieldData[matchColumn.FileIndexColumn].ColumnAlias = matchColumn.ColumnAlias;
            queryData.FieldData[matchColumn.FileIndexColumn].ColumnName = matchColumn.ColumnName;
        }

        if (request.WithMapping)
        {
            // Only matched columns are kept, in source order; e.g. indexes {2,0} on four columns
            // keep columns 0 and 2, in that order.
            int[] usingIndexes = sourceConfig.MatchingColumns.Select(x => x.FileIndexColumn).ToArray();
            queryData.FieldData = queryData.FieldData.Where((x, index) => usingIndexes.Contains(index)).ToList();
            foreach(var row in queryData.QueryResult)
            {
                queryData.QueryResult[row.Key] = row.Value.Where((x, index) => usingIndexes.Contains(index)).ToArray();
            }
        }

        return queryData;
    }

    public async Task<QueryData> GetSourceQueryData(string sourceConfigCacheName, bool forceNotCacheResult = false)
    {
        var sourceConfig = await GetSourceConfig(sourceConfigCacheName)
                    ?? throw new ArgumentException(_localizer["SourceConfigNotExistInCache"]);
        
        // With forceNotCacheResult, the cache is skipped and the source is always queried.
        var queryData = !forceNotCacheResult ? _cache.Get<QueryData>(sourceConfig.SourceName) : null;
        if (queryData is null)
        {
            var source = _dataSetsService.GetDataSourceHandler(sourceConfig.SourceType);
            var fileParameters = source.GetFileParameters(sourceConfig.SourceName);
            queryData = await source.GetDataSourceQueryResult(sourceConfig.SourceName, sourceConfig.SourceParameter, null, sourceConfig.FirstRowIsNotHeader);

            // The matching-column renames apply only to freshly loaded data; a cached QueryData is
            // returned as stored.
            foreach (var matchColumn in sourceConfig.MatchingColumns)
            {
                queryData.FieldData[matchColumn.FileIndexColumn].ColumnAlias = matchColumn.ColumnAlias;
                queryData.FieldData[matchColumn.FileIndexColumn].ColumnName = matchColumn.ColumnName;
            }
        }

        return queryData;
    }

    public async Task<string[]> GetSourceFields(string cacheSourceName)
    {
        var sourceConfig = await GetSourceConfig(cacheSourceName)
                    ?? throw new ArgumentException(_localizer["SourceConfigNotExistInCache"]);
        var fields = Array.Empty<string>();

        var source = _dataSetsService.GetDataSourceHandler(sourceConfig.SourceType);
        fields = await source.GetDataSourceFields(sourceConfig.SourceName, sourceConfig.SourceParameter, sourceConfig.FirstRowIsNotHeader);

        foreach (var matchColumn in sourceConfig.MatchingColumns)
        {
            // Matched positions take the configured ColumnName; all other positions keep the
            // source's field name.
            fields[matchColumn.FileIndexColumn] = matchColumn.ColumnName;
        }

        return fields;
    }

    /// <summary>
    /// Callers treat a null result as a config missing from the cache.
    /// </summary>
    public async Task<SourceRequest?> GetSourceConfig(string cacheSourceConfigName)
    {
        var hasValue = _cache.Get<SourceRequest>(cacheSourceConfigName);
        return hasValue;
    }
}
