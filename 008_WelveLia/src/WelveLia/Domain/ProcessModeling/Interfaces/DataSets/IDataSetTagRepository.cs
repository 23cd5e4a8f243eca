/*
 * Extends the generic DataSetTag repository with a call that returns all tags as a list.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Domain.ProcessModeling.Interfaces.DataSets;

public interface IDataSetTagRepository : IRepository<DataSetTag>
{
    public Task<List<DataSetTag>> GetTagsAsync(CancellationToken cToken);
}
