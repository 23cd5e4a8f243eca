/*
 * Scoped contract that invalidates cached data for a named resource, given an
 * EntityFrameworkCore.Triggered change type.
 */
using EntityFrameworkCore.Triggered;
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces;

public interface ICacheInvalidationService : IScopedService
{
    Task InvalidateCache(string resourceName, ChangeType changeType, CancellationToken cancellationToken);
}
