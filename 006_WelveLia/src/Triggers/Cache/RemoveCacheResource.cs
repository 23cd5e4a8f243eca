/*
 * After-save trigger for each saved entity that implements ICachedResource; it passes the entity's
 * class name and the kind of change to ICacheInvalidationService, which invalidates cached data
 * for that resource type.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.Triggered;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Services.Interfaces;

namespace WelveLia.Triggers.Cache;

public class RemoveCacheResource : IAfterSaveTrigger<ICachedResource>
{
    private readonly ILogger<RemoveCacheResource> _logger;
    private readonly ICacheInvalidationService _cacheInvalidationService;

    public RemoveCacheResource(ICacheInvalidationService cacheInvalidationService)
    {
        _cacheInvalidationService = cacheInvalidationService;
    }

    public async Task AfterSave(
        ITriggerContext<ICachedResource> context,
        CancellationToken cancellationToken)
    {
        // GetType returns the concrete entity class, so the name passed on is that class's name,
        // not the interface name.
        await _cacheInvalidationService.InvalidateCache(context.Entity.GetType().Name, context.ChangeType,
            cancellationToken);
    }
}
