/*
 * A repository for AccessRuleResource entities that adds nothing to the generic base behaviour.
 */
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories
{
    public class ResourceAccessRepository : Repository<AccessRuleResource>
    {
        public ResourceAccessRepository(PSDatabaseContext dbContext) : base(dbContext)
        {
        }
    }
}
