namespace WelveLia.Application.Common.Caching;

public interface ICacheKeyService
{
    string GetCacheKey(string name, object id);
}
