/*
 * Clears cached DTO entries after a named resource changes, so readers rebuild them. The cache key
 * for a resource is its name, a dot, then the shared DTO prefix constant. The switch first drops
 * the keys of other resources that depend on the changed one. The resource's own key is then
 * always removed, whatever the name or change type.
 */
using WelveLia.Application.Common.Caching;
using WelveLia.Common;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces;
using EntityFrameworkCore.Triggered;

namespace WelveLia.Services.Cache;

public class CacheInvalidationService : ICacheInvalidationService, IScopedService
{
  private readonly ICacheService _cacheService;

  public CacheInvalidationService(ICacheService cacheService)
  {
    _cacheService = cacheService;
  }

  /// <summary>
  /// Each removal is awaited in turn. If one throws, the removals after it are skipped, including
  /// the resource's own key at the end.
  /// </summary>
  public async Task InvalidateCache(
    string resourceName,
    ChangeType changeType,
    CancellationToken cancellationToken)
  {
    // Names are matched exactly and are case-sensitive. An unlisted name skips the switch and only
    // its own key is removed.
    switch (resourceName)
    {
      case "DynamicTable":
        await _cacheService.RemoveAsync($"DynamicTableTag.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        break;
      case "PropertyTemplate":
        // Only structural changes reach NodeTemplate. For example, a Modified PropertyTemplate
        // clears just "PropertyTemplate.{prefix}".
        if (changeType is ChangeType.Added or ChangeType.Deleted)
          await _cacheService.RemoveAsync($"NodeTemplate.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        break;
      case "NotationElementStyles":
        await _cacheService.RemoveAsync($"NotationElement.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        break;
      case "NodeTemplate":
        // Modified or Deleted node templates clear only their own key after the switch.
        if (changeType == ChangeType.Added)
        {
          await _cacheService.RemoveAsync($"LevelSetting.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
          await _cacheService.RemoveAsync($"NotationElement.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
          await _cacheService.RemoveAsync($"PropertyTemplate.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        }
        break;
      case "DynamicTableNode":
        await _cacheService.RemoveAsync($"DynamicTable.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        break;
      case "DynamicTableTag":
        await _cacheService.RemoveAsync($"DynamicTable.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        break;
      case "LevelSetting":
        // An Added or Deleted level clears four keys here, its own among them. The final call then
        // removes that same key again.
        if (changeType is ChangeType.Added or ChangeType.Deleted)
        {
          await _cacheService.RemoveAsync($"NotationElement.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
          await _cacheService.RemoveAsync($"Notation.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
          await _cacheService.RemoveAsync($"NodeTemplate.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
          await _cacheService.RemoveAsync($"LevelSetting.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        }
        break;
      case "Notation":
        await _cacheService.RemoveAsync($"LevelSetting.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        await _cacheService.RemoveAsync($"NotationElement.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        break;
      case "NotationElement":
        await _cacheService.RemoveAsync($"LevelSetting.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        await _cacheService.RemoveAsync($"NodeTemplate.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        await _cacheService.RemoveAsync($"Notation.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        await _cacheService.RemoveAsync($"LevelSetting.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
        break;
    }

    // This runs after every case, so even the conditional branches still clear the changed
    // resource's own entry.
    await _cacheService.RemoveAsync($"{resourceName}.{CacheConstants.CachePrefixKey.DTO}", cancellationToken);
  }
}
