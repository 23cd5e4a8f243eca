using WelveLia.Application.Common.Interfaces;

namespace WelveLia.Application.Common.Caching;

public interface ICacheKeyService : ITransientService
{
    string GetCacheKey(string name, object id);
}
