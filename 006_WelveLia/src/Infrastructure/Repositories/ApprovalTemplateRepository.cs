/*
 * Reads approval templates from the inherited database context, eagerly loading each template's
 * stages, their approvers and those approvers' deputies in one query so callers get the whole
 * approval chain.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories;

public class ApprovalTemplateRepository : Repository<ApprovalTemplate>, IApprovalTemplateRepository
{
    public ApprovalTemplateRepository(PSDatabaseContext dbContext) : base(dbContext)
    {
    }

    /// <summary>
    /// Yields null when no template has the given id.
    /// </summary>
    public async Task<ApprovalTemplate> GetByIdAsync(Guid id, CancellationToken cToken)
    {
        var result = await _dbContext.ApprovalTemplates
        .Include(ds => ds.Stages)
        .ThenInclude(ds => ds.Approvers)
        .ThenInclude(ds => ds.Deputies)
        .FirstOrDefaultAsync(ds => ds.Id == id, cToken);
        return result;
    }

    public async Task<IEnumerable<ApprovalTemplate>> GetAllAsync(CancellationToken cToken)
    {
        // Loads every template with the same graph as GetByIdAsync; an empty table gives an empty
        // list.
        var result = await _dbContext.ApprovalTemplates
            .Include(ds => ds.Stages)
            .ThenInclude(ds => ds.Approvers)
            .ThenInclude(ds => ds.Deputies).ToListAsync(cToken);

        return result;
    }
}
