/*
 * Store behind the hot layer: Redis or PostgreSQL, with Redis as the default value.
 */
namespace WelveLia.Infrastructure.HotLayer;

public enum HotLayerProvider
{
    Redis,
    PostgreSQL
}
