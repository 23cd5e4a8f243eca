/*
 * Builds a specification that loads approval templates with their stages and approvers, each
 * ordered by Order, together with the approvers' deputies. When a search text is given, it also
 * filters and ranks the templates.
 */
using Ardalis.Specification;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;

namespace WelveLia.Infrastructure.Repositories.Specifications.Approval;

public class ApprovalTemplateSortedSpec : Specification<ApprovalTemplate>
{
    public ApprovalTemplateSortedSpec(
        string? search,
        string? sortField,
        string? sortDirection)
    {
        Query
            .Include(t => t.Stages.OrderBy(st => st.Order))
            .ThenInclude(s => s.Approvers.OrderBy(st => st.Order))
            .ThenInclude(a => a.Deputies);

        if (!string.IsNullOrWhiteSpace(search))
        {
            Query.Where(t =>
                t.TemplateName.Contains(search) ||
                t.ApprovalName.Contains(search) ||
                t.ApprovalDescription.Contains(search));

            // Ranks matches by where the text occurs: a hit only in ApprovalDescription gets 3, so
            // it sorts after any TemplateName hit, which gets 1.
            Query.OrderBy(t =>
                t.TemplateName.Contains(search) ? 1 :
                t.ApprovalName.Contains(search) ? 2 : 3);
        }
    }
}
