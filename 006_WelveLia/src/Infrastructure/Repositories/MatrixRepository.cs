/*
 * Adds matrix queries to the generic repository: loading one matrix with its additional
 * properties, and an untracked search that filters by name and sorts by name or creation date.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.ProcessModeling.Interfaces.Matrix;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Matrix;

namespace WelveLia.Infrastructure.Repositories;

public class MatrixRepository : Repository<Matrix>, IMatrixRepository
{
    #region Constants
    
    private const string NameColumn = "name";
    private const string CreatedOnColumn = "createdOn";
    
    #endregion

    public MatrixRepository(PSDatabaseContext dbContext) : base(dbContext)
    {
    }

    #region IMatrixRepository members
    
    /// <summary>
    /// Returns null when no matrix has this id; additional properties come back ordered by their
    /// id.
    /// </summary>
    public Task<Matrix?> GetByIdWithDetailsAsync(Guid id, CancellationToken cancellationToken)
    {
        return _dbContext.Matrices
            .Include(m => m.AdditionalProperties.OrderBy(p => p.Id))
            .FirstOrDefaultAsync(m => m.Id == id, cancellationToken);
    }

    /// <summary>
    /// An empty or whitespace sortBy falls back to creation date; any sortDirection other than
    /// "asc" in any letter case sorts descending, so "ASC" is ascending while null or "desc" is
    /// descending.
    /// </summary>
    public async Task<IReadOnlyList<Matrix>> SearchAsync(
        string? search,
        string sortBy,
        string sortDirection,
        CancellationToken cancellationToken)
    {
        // Create a MatrixListRequest from the individual parameters
        var request = new MatrixListRequest
        {
            SearchText = search,
            SortColumn = string.IsNullOrWhiteSpace(sortBy) ? CreatedOnColumn : sortBy,
            SortDirection = string.Equals(sortDirection, "asc", StringComparison.OrdinalIgnoreCase) ? "ascend" : "descend"
        };

        var query = _dbContext.Matrices
            .AsNoTracking()
            .ApplySearch(request, m => m.Name);

        // The mapper matches only the exact strings "name" and "createdOn", so a column such as
        // "Name" throws NotSupportedException when mapped.
        query = query.ApplySorting(request, column => column switch
        {
            NameColumn => m => m.Name,
            CreatedOnColumn => m => m.CreatedOn,
            _ => throw new NotSupportedException($"Unsupported matrix sort column '{column}'.")
        });

        return await query.ToListAsync(cancellationToken);
    }
    
    #endregion
}
