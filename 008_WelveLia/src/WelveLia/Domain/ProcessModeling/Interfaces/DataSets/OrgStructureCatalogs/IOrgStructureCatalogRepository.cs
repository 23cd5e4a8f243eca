/*
 * Declares the asynchronous read of org-structure catalog data sets as a list; IDataSetRepository
 * inherits it.
 */
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Domain.ProcessModeling.Interfaces.DataSets.OrgStructureCatalogs;

public interface IOrgStructureCatalogRepository
{
    Task<List<DataSet>> GetOrgStructureCatalogsAsync(CancellationToken cancellationToken);
}
