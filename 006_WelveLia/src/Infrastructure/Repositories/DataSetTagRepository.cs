/*
 * Reads all data set tags together with their data sets, untracked, with required tags first and
 * then ordered by name.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories;

public class DataSetTagRepository : Repository<DataSetTag>, IDataSetTagRepository
{
    private readonly PSDatabaseContext _dbContext;

    public DataSetTagRepository(PSDatabaseContext dbContext) : base(dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<DataSetTag>> GetTagsAsync(CancellationToken cToken)
    {
        var entityList = await _dbContext.DataSetTags
            .AsNoTracking()
            .Include(dt => dt.DataSets)
            .OrderByDescending(x => x.IsRequired)
            .ThenBy(x => x.Name)
            .AsAsyncEnumerable()
            .ToListAsync(cToken);

        return entityList;
    }
}
