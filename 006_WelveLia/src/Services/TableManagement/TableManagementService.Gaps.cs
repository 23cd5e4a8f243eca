using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.ProcessModeling.Map;

namespace WelveLia.Services.TableManagement;

// Interface members no first-commit piece writes: built on the pieces' own checks and lookups.
public partial class TableManagementService : ITableManagementService
{
    public async Task<bool> CheckIsUniqueCompositePrimaryKeyValue(Dictionary<string, object> compositeKey, CancellationToken cancellationToken)
        => !await TableCompositeKeyExistsAsync(compositeKey, cancellationToken);

    public Task<bool> CheckReferenceCompositeForeignKeyValueExist(Dictionary<string, object> compositeKey, CancellationToken cancellationToken)
        => ValidateCompositeForeignKeyAsync(compositeKey, cancellationToken);

    // Org-structure values whose selection holds the record (dataSetId, recordId).
    public async Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataAsync(Guid dataSetId, string recordId, DataSetType dataSetType, CancellationToken cancelToken)
        => await GetRelatedOrgStructDataAsync([new(dataSetId, recordId)], dataSetType, cancelToken);

    // Each key part names a composite-key field of the additional data set; its value is the
    // record of the data set that field references, and a selection matches when it holds all of them.
    public async Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataByCompositeKeyAsync(OrganizationalStructure orgStructure, Guid additionalDataSetId,
        Dictionary<string, string> compositeKey, CancellationToken cancelToken)
    {
        var dataSet = orgStructure.DataSets.FirstOrDefault(d => d.Id == additionalDataSetId) ?? await GetDataSetAsync(additionalDataSetId, cancelToken);
        var pairs = dataSet.Fields
            .Where(f => f.IsPartOfCompositePrimaryKey && compositeKey.ContainsKey(f.Name))
            .SelectMany(f => f.ChildRelationships.Select(r => new KeyValuePair<Guid, string>(r.ParentDataSetId, compositeKey[f.Name])))
            .ToList();
        return pairs.Count == 0 ? [] : await GetRelatedOrgStructDataAsync(pairs, DataSetType.OrgStructure, cancelToken);
    }

    private async Task<DataSetRelatedOrgStructDto[]> GetRelatedOrgStructDataAsync(List<KeyValuePair<Guid, string>> pairs, DataSetType dataSetType, CancellationToken cancelToken)
    {
        var dependencies = await GetRecordDependenciesAsync(pairs[0].Key, pairs[0].Value, dataSetType, false, cancelToken);
        return dependencies
            .Where(d => d.SelectedEntity is { } selected && pairs.All(selected.Contains))
            .Select(d => new DataSetRelatedOrgStructDto
            {
                SpaceId = d.SpaceId, ProcessId = d.ProcessId, ProcessName = d.ProcessName, ProcessNumber = d.ProcessNumber,
                MapElementId = d.MapElementId, MapElementName = d.MapElementName, MapElementPropId = d.MapElementPropId,
                MapElementPropName = d.MapElementPropName, SelectedEntity = d.SelectedEntity, OrgStructPath = string.Empty
            })
            .ToArray();
    }

    // Node property rows of every map's current branch.
    private Task<List<AnalyticEffectivePropertyValue>> LoadActiveNodePropertiesAsync(CancellationToken ct)
        => GetEffectivePropertyValuesByBranchIdAsync(ct);

    private async Task<DependencyEnrichmentContext> LoadEnrichmentContextAsync(List<AnalyticEffectivePropertyValue> values, CancellationToken ct)
    {
        var mapIds = values.Select(v => v.MapId).ToHashSet();
        var branchIds = values.Select(v => v.BranchId).ToHashSet();
        var templateIds = values.SelectMany(v => v.Properties.Select(p => p.PropertyTemplateId)).ToHashSet();
        // All hierarchies: a process number is built from its ancestors and siblings.
        var hierarchies = await _databaseContext.AnalyticHierarchies.AsNoTracking().ToListAsync(ct);
        var projections = await _databaseContext.MapProjections.AsNoTracking()
            .Where(p => mapIds.Contains(p.MapId) && branchIds.Contains(p.BranchId)).ToListAsync(ct);
        return new DependencyEnrichmentContext
        {
            HierarchiesByMapId = hierarchies.Where(h => mapIds.Contains(h.MapId)).ToDictionary(h => h.MapId),
            LevelByMapId = hierarchies.ToDictionary(h => h.MapId, h => h.Level),
            IdentifierByMapId = hierarchies.ToDictionary(h => h.MapId, h => h.Identifier ?? string.Empty),
            AutoIdentifierByMapId = TreeQueryService.ComputeAutoIdentifiers(hierarchies),
            PropertyTemplatesById = await _databaseContext.PropertyTemplates.AsNoTracking()
                .Where(t => templateIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct),
            MapProjectionsById = projections.DistinctBy(p => p.MapId).ToDictionary(p => p.MapId),
            NotationElementsByName = (await _databaseContext.NotationElements.AsNoTracking().ToListAsync(ct))
                .DistinctBy(e => e.Name).ToDictionary(e => e.Name)
        };
    }

    // Rows carry field aliases as keys, as in BuildBulkUpdateSqlAsync.
    private async Task<(string Sql, IEnumerable<DbParameter> Parameters)> BuildBulkInsertSqlAsync(Guid dataSetId,
        List<Dictionary<string, object>> rowsData, CancellationToken cToken)
    {
        if (rowsData == null || rowsData.Count == 0)
            throw new ArgumentException(_localizer["DataCannotBeNullOrEmpty"], nameof(rowsData));
        var dataSet = await GetDataSetAsync(dataSetId, cToken);
        var fields = rowsData.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(key => FindField(dataSet, key)).ToList();
        var builder = new InsertQueryBuilder(_dialect, new QueryContext(_dialect))
            .WithTableName(GetTableNameWithSchema(dataSet.Id))
            .Columns([.. fields.Select(f => f.Name)]);
        foreach (var row in rowsData)
        {
            builder.Values([.. fields.Select(f =>
            {
                var value = row.FirstOrDefault(kv => string.Equals(kv.Key, f.Alias, StringComparison.OrdinalIgnoreCase) || string.Equals(kv.Key, f.Name, StringComparison.OrdinalIgnoreCase)).Value;
                ValidateFieldValue(f, value);
                return value is null ? DBNull.Value : ConvertValue(f, value);
            })]);
        }
        return (builder.Build(), builder.GetParameters());
    }

    // Deletes rows by their single primary key; without recordIds, every row.
    private async Task<(string Sql, IEnumerable<DbParameter> Parameters)> BuildBulkDeleteSqlAsync(Guid dataSetId,
        List<string>? recordIds = null, CancellationToken cToken = default)
    {
        var dataSet = await GetDataSetAsync(dataSetId, cToken);
        if (recordIds is null)
            return ($"DELETE FROM {GetTableNameWithSchema(dataSet.Id)};", []);
        var pk = dataSet.Fields.FirstOrDefault(f => f.IsPrimaryKey)
                 ?? throw new BusinessValidationException(_localizer["DatasetMissingPrimaryKey", dataSet.Name]);
        return await BuildBulkDeleteSqlAsync(dataSetId, recordIds.Select(id => new Dictionary<string, string> { [pk.Name] = id }).ToList(), cToken);
    }

    // Deletes rows whose key columns (named by field name or alias) equal each dictionary's values.
    private async Task<(string Sql, IEnumerable<DbParameter> Parameters)> BuildBulkDeleteSqlAsync(Guid dataSetId,
        List<Dictionary<string, string>> keysToDelete, CancellationToken cToken)
    {
        var dataSet = await GetDataSetAsync(dataSetId, cToken);
        var parameters = new List<DbParameter>();
        var groups = keysToDelete.Select(key => "(" + string.Join(" AND ", key.Select(kv =>
        {
            var field = FindField(dataSet, kv.Key);
            var name = $"del_{parameters.Count}";
            parameters.Add(_dialect.CreateParameter(name, ConvertValue(field, kv.Value) ?? DBNull.Value));
            return $"{_dialect.QuoteIdentifier(field.Name)} = {_dialect.FormatParameterName(name)}";
        })) + ")").ToList();
        var sql = groups.Count == 0 ? "SELECT 1;" : $"DELETE FROM {GetTableNameWithSchema(dataSet.Id)} WHERE {string.Join(" OR ", groups)};";
        return (sql, parameters);
    }

    private DataSetField FindField(DataSet dataSet, string key) =>
        dataSet.Fields.FirstOrDefault(f => string.Equals(f.Alias, key, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Name, key, StringComparison.OrdinalIgnoreCase))
        ?? throw new BusinessValidationException(_localizer["ParentFieldNotFound", key, dataSet.Name]);

    private string GetPrimaryKeyColumnName(QueryContext context, string tableName, DataSet dataSet) =>
        _dialect.TryQuoteIdentifier(context.GetTableAlias(tableName)) + "." + _dialect.QuoteIdentifier(dataSet.Fields.First(f => f.IsPrimaryKey).Name);
}
