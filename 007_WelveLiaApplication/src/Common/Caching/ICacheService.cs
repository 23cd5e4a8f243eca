namespace WelveLia.Application.Common.Caching;

public interface ICacheService
{
    Task<T> GetOrCreateAsync<T>(string key, Func<Task<T>> createItem, TimeSpan? slidingExpiration = null, CancellationToken cancellationToken = default);
    Task RemoveAsync(string key, CancellationToken token = default);
    Task RemoveAsync(string key, bool isGlobalEntity, CancellationToken token = default);
    T Get<T>(string key);
    Task<T> GetAsync<T>(string key, CancellationToken token = default);
    bool TryGetValue<T>(string key, out T result);
    void Set<T>(string key, T value, TimeSpan? slidingExpiration = null);
    Task SetAsync<T>(string key, T value, TimeSpan? slidingExpiration = null, CancellationToken cancellationToken = default);
    List<string> GetAllKeys(string pattern = "");
}
