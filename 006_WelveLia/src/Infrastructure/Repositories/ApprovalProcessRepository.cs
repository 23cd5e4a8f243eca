/*
 * Gives ApprovalProcess entities the generic repository behavior over PSDatabaseContext, exposed
 * through IApprovalProcessRepository, and adds no members of its own.
 */
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories;

public class ApprovalProcessRepository : Repository<ApprovalProcess>, IApprovalProcessRepository
{
    public ApprovalProcessRepository(PSDatabaseContext dbContext) : base(dbContext)
    {
    }
}
