/*
 * Declares operations on cached sources addressed by string cache names: storing a source to get
 * back a key, changing cached values and matching columns, and reading query data, paged data,
 * source config and field names.
 */
using WelveLia.InputModels;
using WelveLia.InputModels.DownloadWizard;
using WelveLia.SerializationTypes;

namespace WelveLia.Services.Interfaces;

public interface IFilesWithCacheService
{
    Task<string> SetSourceCache<T>(CacheFileRequest<T> request, string existKey = null);
    Task<string> ChangeCacheValue<T>(string cacheSourceConfigName, T data);
    Task ChangeSourceMatchingColumns(string cacheSourceConfigName, MatchColumn[] matchColumns);
    Task<QueryData> GetSourceQueryData(string SourceConfigCacheName, bool forceNotCacheResult = false);
    Task<QueryData> GetSourceQueryDataPaged(GetPagedFileDataRequest request);
    Task<SourceRequest> GetSourceConfig(string cacheSourceConfigName);
    Task<string[]> GetSourceFields(string cacheSourceName);
}
