/*
 * Hooks into Entity Framework Core's asynchronous save path. When a context saves asynchronously,
 * the interceptor first runs the synchronous SavingChanges hook with the same event data, then
 * returns the base asynchronous result. The constructor stores an audit context, a serializer, an
 * HTTP context accessor and a logger, all supplied through dependency injection.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Infrastructure.Auditing;
using WelveLia.Infrastructure.Persistence.Context;


namespace WelveLia.Infrastructure.Persistence.Interceptors
{
    public class AuditEntitySaveChangesInterceptor : SaveChangesInterceptor
    {
        private AuditDbContext mDbContext = null;
        private ISerializerService mSerializer = null;
        private readonly IHttpContextAccessor mHttpContextAccessor;
        private readonly ILogger<AuditEntitySaveChangesInterceptor> _logger;

        public AuditEntitySaveChangesInterceptor(AuditDbContext auditDbContext,
            ISerializerService serializer, IHttpContextAccessor httpContextAccessor,
            ILogger<AuditEntitySaveChangesInterceptor> logger
            )
        {
            mDbContext = auditDbContext;
            mSerializer = serializer;
            mHttpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData,
            InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            // Whatever SavingChanges returns is not used here; the value handed back to Entity
            // Framework comes from the base async hook called with the original result.
            SavingChanges(eventData, result);
            return base.SavingChangesAsync(eventData, result, cancellationToken);
        }

    }
}
