/*
 * Hooks into asynchronous Entity Framework saves for shared entities. The override calls the
 * inherited synchronous hook, discards its result, and then returns the base asynchronous result.
 * The injected HTTP context accessor is stored but not read in the shown members.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using WelveLia.Domain.Common.Entities.Share;

namespace WelveLia.Infrastructure.Persistence.Interceptors;

public class ShareToSelfInterceptor
    : SaveChangesInterceptor
{
    // ---------------------------------
    // FIELDS
    // ---------------------------------

    private readonly IHttpContextAccessor _httpContextAccessor;

    // -----------------------------
    // CONSTRCTORS
    // -----------------------------
    
    public ShareToSelfInterceptor(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    // -----------------------------
    // OVERRIDE METHODS
    // -----------------------------

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        // SavingChanges is not overridden in this class, so this calls the base implementation,
        // and its return value is dropped.
        SavingChanges(eventData, result);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }
}
