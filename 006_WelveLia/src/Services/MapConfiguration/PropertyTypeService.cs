/*
 * Builds the list of selectable property types from two sources: base types grouped by category,
 * and data sets that have a property type but no org structure. Simple base types, additional base
 * types and data sets each get their own category key and display label. The three lists are then
 * joined and sorted by that key.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Common.Interfaces;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.MapConfiguration;

public class PropertyTypeService : IPropertyTypeService, IScopedService
{
    private readonly PSDatabaseContext _dbContext;

    public PropertyTypeService(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<PropertyTypeDto[]> GetAll(CancellationToken cancellationToken)
    {
        // A category with no rows has no dictionary entry, so each TryGetValue below falls back to
        // an empty sequence.
        var baseTypeGroup = await _dbContext.BaseTypes
            .GroupBy(x => x.Category).ToDictionaryAsync(x =>x.Key, v => v.ToList(),cancellationToken);
        
        var baseTypes = baseTypeGroup.TryGetValue(Shared.Constants.BaseTypes.BaseTypeCategory.Simple, out var basedTypes)
            ? basedTypes.Select(s => new PropertyTypeDto()
            {
                Id = s.PropertyTypeId,
                Name = s.Name,
                EditorType = s.EditorType,
                Format = s.Format,
                DataType = s.DataType,
                Category = "base",
                CategoryAlias = "Базовые"
            })
            : [];
        
        var additionalTypes = baseTypeGroup.TryGetValue(Shared.Constants.BaseTypes.BaseTypeCategory.Additional, out var additionalBasedTypes)
            ? additionalBasedTypes
                .Where(x => x.DataType != "icon")
                .Select(s => new PropertyTypeDto()
            {
                Id = s.PropertyTypeId,
                Name = s.Name,
                EditorType = s.EditorType,
                Format = s.Format,
                DataType = s.DataType,
                Category = "additional",
                CategoryAlias = "Дополнительные"
            })
            : [];
        var dataSets = await _dbContext.DataSets.Where(x => x.PropertyType != null && x.OrgStructure == null)
            .ToListAsync(cancellationToken);

        var dataSetTypes = dataSets.Select(s => new PropertyTypeDto
            {
                Id = s.PropertyTypeId ?? throw new Exception($"PropertyTypeId не может быть null для записи с Id={s.Id}"),
                Name = s.Name,
                EditorType = "dxButton",
                Format = string.Empty,
                DataType = "directory",
                Category = "dynamicTable",
                CategoryAlias = "Справочники"
            })
            .ToList();

        // Sorting by key puts additional before base before dynamicTable, and OrderBy is stable,
        // so source order is kept within each category.
        return baseTypes.Concat(additionalTypes).Concat(dataSetTypes).OrderBy(o => o.Category).ToArray();
    }
}
