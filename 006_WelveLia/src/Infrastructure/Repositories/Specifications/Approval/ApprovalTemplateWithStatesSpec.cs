using Ardalis.Specification;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Infrastructure.Repositories.Specifications.Approval;

/// <summary>
/// Загрузка шаблона из GALNEREL с этапами, согласователями и делегатами (для ApplyToProcess).
/// Без действий — шаблон не хранит ActionType.
/// </summary>
public sealed class ApprovalTemplateWithStatesSpec
    : Specification<ApprovalTemplate>
{
    public ApprovalTemplateWithStatesSpec(Guid templateId)
    {
        // Stages and approvers load here without ordering by Order, so callers that need that
        // order sort in memory.
        Query.Where(ap => ap.Id == templateId)
              .Include(ap => ap.Stages)
              .ThenInclude(st => st.Approvers)
              .ThenInclude(ap => ap.Deputies);
    }
}
