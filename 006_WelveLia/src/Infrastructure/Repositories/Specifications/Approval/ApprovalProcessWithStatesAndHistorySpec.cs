using Ardalis.Specification;
using WelveLia.Domain.ProcessModeling.Entities.Approval;

namespace WelveLia.Infrastructure.Repositories.Specifications.Approval;

public sealed class ApprovalProcessWithStatesAndHistorySpec
    : Specification<ApprovalProcess>
{
    public ApprovalProcessWithStatesAndHistorySpec(Guid processId)
    {
        // Filters on MapId, not on the process's own Id, so callers pass the map id.
        Query.Where(ap => ap.MapId == processId)
            // Карта (образец, без элементов/соединений)
            .Include(ap => ap.Map)
            // Прогоны этапов с согласователями (сортируем в памяти)
            .Include(ap => ap.StageRuns)
                .ThenInclude(sr => sr.Approvers)
            // История (полная)
            .Include(ap => ap.Histories);
    }
}
