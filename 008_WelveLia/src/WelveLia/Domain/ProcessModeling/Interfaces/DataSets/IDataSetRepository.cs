/*
 * Combines the generic DataSet repository with the catalog and org-structure catalog reads, so one
 * implementation serves all three, and adds a batch lookup by an array of identifiers.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets.Catalogs;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets.OrgStructureCatalogs;

namespace WelveLia.Domain.ProcessModeling.Interfaces.DataSets;

public interface IDataSetRepository : IRepository<DataSet>, ICatalogsRepository, IOrgStructureCatalogRepository
{
    Task<DataSet[]> GetByIdsAsync(Guid[] ids, CancellationToken cancellationToken);
}
