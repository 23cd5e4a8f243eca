/*
 * Declares the asynchronous read of catalog data sets, returned as a list of DataSet entities.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Domain.ProcessModeling.Interfaces.DataSets.Catalogs;

public interface ICatalogsRepository
{
    Task<List<DataSet>> GetCatalogsAsync(CancellationToken cancellationToken);
}
