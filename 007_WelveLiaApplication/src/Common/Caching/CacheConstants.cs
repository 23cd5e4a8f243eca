namespace WelveLia.Application.Common.Caching;

/// <summary>Tails of cache keys: "{resource}.{CachePrefixKey.DTO}" holds a resource's DTOs, ".STATIC" its static data.</summary>
public static class CacheConstants
{
    public static class CachePrefixKey
    {
        public const string DTO = "dto";
        public const string STATIC = "static";
    }
}
