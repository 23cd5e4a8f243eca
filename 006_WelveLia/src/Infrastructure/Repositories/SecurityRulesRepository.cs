/*
 * A repository for AccessRule entities that relies entirely on the generic base behaviour.
 */
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories
{
    public class SecurityRulesRepository : Repository<AccessRule>
    {
        public SecurityRulesRepository(PSDatabaseContext dbContext) : base(dbContext)
        {
        }
    }
}
