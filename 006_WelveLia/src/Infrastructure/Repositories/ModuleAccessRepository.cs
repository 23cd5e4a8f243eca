/*
 * Gives access rule permissions the generic repository operations without adding any queries of
 * its own.
 */
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories;

public class ModuleAccessRepository : Repository<AccessRulePermission>
{
    public ModuleAccessRepository(PSDatabaseContext dbContext) : base(dbContext)
    {
    }
}
