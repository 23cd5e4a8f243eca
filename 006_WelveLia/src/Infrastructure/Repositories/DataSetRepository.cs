/*
 * Reads data sets through Entity Framework Core and stages changes to them, serving as the general
 * data set repository and as the source of plain and org-structure catalogs. Most reads eagerly
 * load fields, relationships with their parent fields and, in some queries, tags. Several reads
 * fall back to data sets the context tracks locally when the database returns nothing, so entities
 * added but not yet saved stay visible. Add, Update and Remove only change tracking state; nothing
 * is written until the shared context saves.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets.Catalogs;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets.OrgStructureCatalogs;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories;

public class DataSetRepository : Repository<DataSet>, IDataSetRepository, ICatalogsRepository, IOrgStructureCatalogRepository
{
    /// <summary>
    /// This is the same context instance passed to the base class, so tracking done here and in
    /// base members is shared.
    /// </summary>
    private readonly PSDatabaseContext _dbContext;

    public DataSetRepository(PSDatabaseContext dbContext) : base(dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<DataSet?> GetByIdAsync(Guid id, CancellationToken cToken)
    {
        var entityList = await _dbContext.DataSets
            .Include(ds => ds.Fields)
            .ThenInclude(x => x.ChildRelationships)
            .Include(ds => ds.ChildRelationships)
            .ThenInclude(rel => rel.ParentFields)
            .Include(x => x.Tags)
            .FirstOrDefaultAsync(ds => ds.Id == id, cToken);

        // Local holds entities the context tracks, including ones added but not yet saved. It is
        // used only when the query found nothing, so a saved row always wins.
        var local = _dbContext.DataSets.Local.FirstOrDefault(ds => ds.Id == id);

        if (local != null && entityList == null)
        {
            return local;
        }
        return entityList;
    }

    public async Task<DataSet[]> GetByIdsAsync(Guid[] ids, CancellationToken cToken) =>
        await _dbContext.DataSets
            .Include(ds => ds.Fields)
            .Include(ds => ds.ChildRelationships)
            .ThenInclude(rel => rel.ParentFields)
            .Where(ds => ids.Contains(ds.Id))
            .ToArrayAsync(cToken);

    public async Task<IEnumerable<DataSet>> GetAllAsync(CancellationToken cToken)
    {
        var entityList = await _dbContext.DataSets
            .Include(ds => ds.Fields)
            .Include(ds => ds.ChildRelationships)
            .ThenInclude(rel => rel.ParentFields)
            .ToListAsync(cToken);

        var local = _dbContext.DataSets.Local.ToList();

        // This falls back to tracked entities only when the database has no rows at all. With one
        // saved row and two unsaved ones, only the saved row is returned.
        if (local.Count > 0 && entityList.Count == 0)
        {
            return local;
        }
        return entityList;
    }

    public void Remove(DataSet entity)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));
        _dbContext.DataSets.Remove(entity);
    }

    public void Update(DataSet entity)
    {
        if (entity == null) throw new ArgumentNullException(nameof(entity));

        _dbContext.DataSets.Update(entity);
    }

    public async Task<IEnumerable<DataSet>> FindAsync(System.Linq.Expressions.Expression<Func<DataSet, bool>> predicate, CancellationToken cToken)
    {
        if (predicate == null)
            throw new ArgumentNullException(nameof(predicate));

        var entities = await _dbContext.DataSets
            .Include(ds => ds.Fields)
            .Include(ds => ds.ChildRelationships)
            .ThenInclude(rel => rel.ParentFields)
            .Where(predicate)
            .ToListAsync(cToken);
        return entities;
    }

    public async Task AddAsync(DataSet entity, CancellationToken cToken)
    {
        await _dbContext.DataSets.AddAsync(entity, cToken);
    }

    public async Task<List<DataSet>> GetCatalogsAsync(CancellationToken cancellationToken)
    {
        // Plain catalogs are data sets with no org structure that are not business-role tables.
        // Unlike the other reads, this one has no fallback to local entities.
        var entityList = await _dbContext.DataSets
           .Where(x => x.OrgStructureId == null && x.IsBusinessRoleRelatedTable == false)
           .Include(ds => ds.Fields)
           .Include(x => x.Tags)
           .ToListAsync(cancellationToken);

        return entityList;

    }

    public async Task<List<DataSet>> GetOrgStructureCatalogsAsync(CancellationToken cancellationToken)
    {
        // Only the first org-structure row is read, and its flag decides the filtering below. With
        // no such row, an empty list is returned before any data sets are queried.
        var orgStruct = await _dbContext.OrganizationalStructures
           .FirstOrDefaultAsync(cancellationToken);

        if (orgStruct == null)
        {
            return new List<DataSet>();
        }

        var entityList = await _dbContext.DataSets
            .Where(x => x.OrgStructureId != null)
            .Include(ds => ds.Fields)
            .Include(ds => ds.ChildRelationships)
            .ThenInclude(rel => rel.ParentFields)
            .ToListAsync(cancellationToken);
        var local = _dbContext.DataSets.Local.Where(x => x.OrgStructureId != null).ToList();

        // Если local.Entries содержит записи, а entityList пуст — возвращаем local
        var allData = local.Count > 0 && entityList.Count == 0
            ? local
            : entityList;

        // When business roles are disabled, business-role tables are dropped, so a set with
        // IsBusinessRoleRelatedTable true appears only if the flag is on.
        return orgStruct.IsBusinessRolesEnabled ? allData : allData.Where(x => x.IsBusinessRoleRelatedTable == false).ToList();
    }
}
