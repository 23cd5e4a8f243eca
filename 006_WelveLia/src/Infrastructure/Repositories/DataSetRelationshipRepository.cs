using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Interfaces.DataSets;
using WelveLia.Infrastructure.Persistence.Context;

namespace WelveLia.Infrastructure.Repositories;

public class DataSetRelationshipRepository: Repository<DataSetRelationship>, IDataSetRelationshipRepository{
    
    private readonly PSDatabaseContext _dbContext;

        public DataSetRelationshipRepository(PSDatabaseContext dbContext) : base(dbContext)
        {
            _dbContext = dbContext;
        }

      /// <summary>
      /// Each field list is swapped for instances resolved by Id. ParentFields and ChildFields must
      /// not be null; null or empty relation lists stay as given. This only marks the entity Added;
      /// nothing is saved here.
      /// </summary>
      public async Task AddAsync(DataSetRelationship entity, CancellationToken cToken)
{
    // Load ParentFields
    entity.ParentFields = await LoadFieldsAsync(entity.ParentFields, cToken);

    // Load ChildFields
    entity.ChildFields = await LoadFieldsAsync(entity.ChildFields, cToken);

    // Load RelationDatasetParentFields if not null or empty
    if (entity.RelationDatasetParentFields != null && entity.RelationDatasetParentFields.Count > 0)
        entity.RelationDatasetParentFields = await LoadFieldsAsync(entity.RelationDatasetParentFields, cToken);

    // Load RelationDatasetChildFields if not null or empty
    if (entity.RelationDatasetChildFields != null && entity.RelationDatasetChildFields.Count > 0)
        entity.RelationDatasetChildFields = await LoadFieldsAsync(entity.RelationDatasetChildFields, cToken);

    // Add the relationship entity
    await _dbContext.DataSetRelationships.AddAsync(entity, cToken);
}



/// <summary>
/// Tracked instances are reused first, since a second instance with the same key would conflict in
/// the change tracker. Ids found nowhere are dropped, duplicate Ids collapse, and tracked fields
/// come before loaded ones.
/// </summary>
private async Task<List<DataSetField>> LoadFieldsAsync(IEnumerable<DataSetField> fields, CancellationToken cToken)
{
    // Collect all field Ids to load
    var fieldIds = fields.Select(f => f.Id).ToList();

    // First, check tracked entities in memory
    var localFields = _dbContext.DataSetFields.Local
        .Where(f => fieldIds.Contains(f.Id))
        .ToList();

    // Determine which fields are not tracked
    var missingFields = fieldIds.Except(localFields.Select(f => f.Id)).ToList();

    // Load missing fields from database, tracked, so adding the relationship leaves them Unchanged
    var dbFields = missingFields.Any() ? await _dbContext.DataSetFields
        .Where(f => missingFields.Contains(f.Id))
        .ToListAsync(cToken) : new List<DataSetField>();

    // Combine tracked and newly loaded fields
    return localFields.Concat(dbFields).ToList();
}
}
