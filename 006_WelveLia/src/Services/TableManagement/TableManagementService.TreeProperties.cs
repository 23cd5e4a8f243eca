/*
 * Builds and runs SQL for three jobs on the dynamic data set tables: adding cascading foreign keys
 * to a many-to-many relation table, reading organizational-structure tree rows through joins,
 * filters and sorts, and storing and reading tree property rows in the ProperyTable of the
 * org-structure schema. Each statement is assembled with a dialect-specific query builder that
 * quotes identifiers and collects parameters, then passed with those parameters to
 * _sqlDatabaseService. Writing properties follows a fixed order: ChangeTreePropertyAsync first
 * asks CheckOrgStructPropertiesExist which owner ids already have rows, then deletes those rows
 * and inserts the new ones inside one transaction. Reading properties turns query rows into
 * TreePropertyDto lists grouped by owner id.
 */
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.DDLQueryBuilders;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.TableManagement;
public partial class TableManagementService : Application.Interfaces.TableManagement.ITableManagementService
{
    #region RelationShip
    /// <summary>
    /// Adds two foreign keys to the relation table dataset_{RelationDatasetId}, both with cascading
    /// delete and update. One links the relation table's parent-side column to the parent table's
    /// field, and the other links its child-side column to the child table's field. Only the first
    /// entry of each field list is used, so each side contributes exactly one column.
    /// </summary>
    private async Task CreateManyToManyRelationshipAsync(
        DataSetRelationship relationship,
        CancellationToken cToken
    ) {
        string parentTableName = GetTableName(relationship.ParentDataSetId);
        string parentTableNameWithSchema = GetTableNameWithSchema(parentTableName);
        string childTableName = GetTableName(relationship.ChildDataSetId);
        string childTableNameWithSchema = GetTableNameWithSchema(childTableName);
        // First throws when the relationship lists no parent field or when that field is not among
        // the parent data set's fields. The child lookup below behaves the same way.
        DataSetField parentField = relationship.ParentDataSet.Fields.First(f => f.Id == relationship.ParentFields.First().Id);
        DataSetField childField = relationship.ChildDataSet.Fields.First(f => f.Id == relationship.ChildFields.First().Id);
        string relationTableName = $"dataset_{relationship.RelationDatasetId}";

        // A null RelationDatasetId is replaced with a freshly generated Guid before the lookup.
        // When no data set is returned, the call fails with RelationTableNotFound.
        DataSet? dataSetRelationTable = await _unitOfWork.DataSets.GetByIdAsync(relationship.RelationDatasetId ?? Guid.NewGuid(), cToken)
            ?? throw new BusinessValidationException(_localizer["RelationTableNotFound"]);
                
        // These lookups may yield null, which is handled by the check below. First on the relation
        // field lists still throws when those lists are empty.
        DataSetField foreignKeyParent = dataSetRelationTable.Fields.FirstOrDefault(x => x.Id == relationship.RelationDatasetParentFields.First().Id);
        DataSetField foreignKeyChild = dataSetRelationTable.Fields.FirstOrDefault(x => x.Id == relationship.RelationDatasetChildFields.First().Id);
        // Constraint names come from the relation table, the referenced table and a "{table}_Id"
        // label, for example ("FK", "dataset_X", parentTableName, parentTableName + "_Id").
        string parentTableForeignKey = SqlBuilderHelper.GenerateConstraintName("FK", relationTableName, parentTableName, $"{parentTableName}_Id");
        string childTableForeignKey = SqlBuilderHelper.GenerateConstraintName("FK", relationTableName, childTableName, $"{childTableName}_Id");

        if (foreignKeyParent == null || foreignKeyChild == null)
            throw new BusinessValidationException(_localizer["ParentFieldNotFound"]);

        // Both constraints go into one ALTER TABLE statement against the relation table, qualified
        // with the current _schemaName.
        AlterTableQueryBuilder builder = new AlterTableQueryBuilder(this._dialect)
            .WithTableName($"{this._dialect.QuoteIdentifier(this._schemaName)}.{this._dialect.QuoteIdentifier(relationTableName)}")
            .AddForeignKeyConstraint(parentTableForeignKey, foreignKeyParent.Name, $"{parentTableNameWithSchema}", parentField.Name, "CASCADE", "CASCADE")
            .AddForeignKeyConstraint(childTableForeignKey, foreignKeyChild.Name, $"{childTableNameWithSchema}", childField.Name, "CASCADE", "CASCADE");

        string sql = builder.Build();
        await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken);
    }
    #endregion

    #region organizationalStructure
    /// <summary>
    /// Returns one dictionary per result row from a SELECT over the base data set's table, with the
    /// given joins, filters and sort order applied. Values are bound as parameters taken from the
    /// builder.
    /// </summary>
    public async Task<IEnumerable<Dictionary<string, object>>> GetTreeDataAsync(
        DataSet baseDataSet,
        Application.Specifications.DataSet.JoinSpecification[] joins,
        Application.Specifications.DataSet.SubQuerySpecification[] subQueries,
        Application.Specifications.DataSet.SortSpecification[] sortSpecifications,
        Application.Specifications.DataSet.TreeFilterSpecification[] filterSpecifications,
        OrganizationalStructure organizationalStructure,
        CancellationToken cToken,
        DataSetType dataSetType = DataSetType.Definition
    ) {
        SetSchemaName(dataSetType);
        string baseTableName = GetTableNameWithSchema(baseDataSet.Id);
        var mainContext = new QueryContext(_dialect);
        // alias is stored already quoted, which is why the base-table ORDER BY below uses it
        // without quoting it again.
        string alias = _dialect.QuoteIdentifier(mainContext.RegisterTableAlias(baseTableName));
        // Every join must point to a data set listed in organizationalStructure, or First throws.
        // This list is used only for the table existence check.
        List<DataSet> joinedDataSets = [.. joins.Select(v => organizationalStructure.DataSets.First(d => d.Id == v.JoinDataSetId))];
        await ValidateTablesExistAsync(GetTableName(baseDataSet.Id), joinedDataSets, cToken);
        List<string> selectFields = BuildSelectFieldsWithSubQuery(mainContext, baseDataSet, joins, subQueries,organizationalStructure,dataSetType);
       
        var queryBuilder = new SelectQueryBuilder(_dialect).WithTableName(baseTableName, alias).Select([.. selectFields]);
        if (joins != null && joins.Length > 0)
            foreach (var join in joins)
            {
                var joinedTable = organizationalStructure.DataSets.First(v => v.Id == join.JoinDataSetId);
                var joinTableName = GetTableNameWithSchema(joinedTable.Id);
                var joinTableAlias = mainContext.RegisterTableAlias(joinTableName);
                // The ON expressions are built lazily and run only when string.Join enumerates
                // them, which happens after the join table's alias has been registered. Each field
                // pair becomes quotedAlias.column = quotedAlias.column, and the pairs are joined
                // with AND.
                var onClauses = join.Fields.Select(f =>
                {
                    var baseTableName = GetTableNameWithSchema(f.BaseFieldName.DataSet.Id);
                    var joinTableName = GetTableNameWithSchema(f.JoinFieldName.DataSet.Id);
                    var baseTableAlias = mainContext.RegisterTableAlias(baseTableName);
                    var joinAlias = mainContext.RegisterTableAlias(joinTableName);
                    return $"{_dialect.QuoteIdentifier(baseTableAlias)}.{_dialect.QuoteIdentifier(f.BaseFieldName.Name)} = {_dialect.QuoteIdentifier(joinAlias)}.{_dialect.QuoteIdentifier(f.JoinFieldName.Name)}";
                });
                var on = string.Join(" AND ", onClauses);
                queryBuilder.Join(join.JoinType, joinTableName, joinTableAlias, on);
            }
        if (filterSpecifications.Length > 0)
            foreach (var filter in filterSpecifications)
            {
                // Each filter value is converted against its field before it reaches Where. The
                // column is qualified with the alias registered for the filter field's own table,
                // so a filter can target a joined table.
                object? convertedValue = ConvertValue(filter.Field, filter.Value);
                var joinTableName = GetTableNameWithSchema(filter.Field.DataSet.Id);
                var joinTableAlias = mainContext.RegisterTableAlias(joinTableName);
                queryBuilder.Where($"{_dialect.QuoteIdentifier(joinTableAlias)}.{_dialect.QuoteIdentifier(filter.Field.Name)}", filter.Operator, convertedValue);
            }
        foreach (var sortSpecification in sortSpecifications)
        {
            // For a normal base data set, the sort field is taken from the base table. For an
            // additional table, the sort's DataSetId picks a structure data set, and that table's
            // already registered alias qualifies the field.
            if (!baseDataSet.IsAdditionalTable)
                queryBuilder.OrderBy($"{alias}.{_dialect.QuoteIdentifier(sortSpecification.FieldName)}", sortSpecification.SortDirection == Application.Specifications.DataSet.SortDirection.Ascending);
            else
            {
                var ohsDataSet = organizationalStructure.DataSets.First(d => d.Id == sortSpecification.DataSetId);
                var tableAlias = mainContext.GetTableAlias(GetTableNameWithSchema(ohsDataSet.Id));
                queryBuilder.OrderBy($"{_dialect.QuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(sortSpecification.FieldName)}", sortSpecification.SortDirection == Application.Specifications.DataSet.SortDirection.Ascending);
            }
        }

        string sqlQuery = queryBuilder.Build();
        _logger.LogDebug("Constructed SQL Query: {SqlQuery}", sqlQuery);
        var parameters = queryBuilder.GetParameters();
        return await _sqlDatabaseService.ExecuteQueryAsync(sqlQuery, cToken,parameters);
    }
    #endregion
    #region treeProperty

    /// <summary>
    /// Returns the owner ids among values that already have rows in ProperyTable, reading its owner
    /// FK column with an IN filter. When the table does not exist, an empty set is returned without
    /// querying. Ids are converted with Convert.ToInt32, and duplicates collapse in the set.
    /// </summary>
    private async Task<HashSet<int>> CheckOrgStructPropertiesExist(object[] values, CancellationToken cToken) {
        SetSchemaName(DataSetType.OrgStructure);
        bool tableExists = await this.TableExistsAsync(this._schemaName, "ProperyTable", cToken);
        if (!tableExists) return [];

        var mainContext = new QueryContext(_dialect);
        
        string baseTableName = $"{this._dialect.QuoteIdentifier(this._schemaName)}.{this._dialect.QuoteIdentifier("ProperyTable")}";

        string baseTableAlias = mainContext.RegisterTableAlias(baseTableName, "pt");
        string propertyTableFkAlias = $"{this._dialect.QuoteIdentifier(baseTableAlias)}.{this._dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName())}";

        var queryBuilder = new SelectQueryBuilder(_dialect, mainContext)
            .WithTableName(baseTableName, baseTableAlias)
            .Select(propertyTableFkAlias)
            .WhereMultiplyValues(propertyTableFkAlias, Application.Specifications.DataSet.FilterOperator.In, values);

        string sqlQuery = queryBuilder.Build();
        var data = await _sqlDatabaseService.ExecuteQueryAsync(sqlQuery, cToken, queryBuilder.GetParameters());
        HashSet<int> existEntityIds = [];
        foreach (var row in data)
        {
            // Rows lacking the FK column are skipped rather than failing.
            if (row.TryGetValue(DataSetConstants.PropertyTable.FkColumnName(), out var value))
                existEntityIds.Add(Convert.ToInt32(value));
        }
        return existEntityIds;
    }
    /// <summary>
    /// values maps an owner id to its property rows, and each row is a list of (data set id, value)
    /// pairs. Replacement works per owner: existing rows for the given ids are removed and the new
    /// rows are written. For example, {5: []} with existing rows for 5 deletes them and inserts
    /// nothing, because the insert returns early when every list is empty.
    /// </summary>
    public async Task ChangeTreePropertyAsync(
        OrganizationalStructure organizationalStructure,
        Dictionary<int, List<List<KeyValuePair<Guid, string>>>> values,
        CancellationToken cToken) {
        SetSchemaName(DataSetType.OrgStructure);
        // An empty dictionary changes nothing and skips the existence query.
        if (values.Count == 0) return;
        // The existence check runs before the transaction starts, outside it.
        HashSet<int> existedEntity =
            await this.CheckOrgStructPropertiesExist(values.Keys.Cast<object>().ToArray(),cToken);

        // Delete and insert share one transaction, so a failed check or insert keeps the old rows.
        await _databaseContext.ExecuteTransactionAsync(async (_, token) =>
        {
            if (existedEntity.Count > 0) // old properties existed,remove this first before insert new
                await this.DeleteTreePropertiesAsync(existedEntity, token);
            //insert new values
            await this.InsertTreePropertyAsync(organizationalStructure, values, token);
        }, null, cToken);
    }

    /// <summary>
    /// Writes all property rows in one multi-row INSERT. The columns are one FK column per
    /// structure data set that is neither additional nor business-role related, in DataSets order,
    /// followed by the owner column.
    /// </summary>
    private async Task InsertTreePropertyAsync(OrganizationalStructure organizationalStructure, Dictionary<int, List<List<KeyValuePair<Guid, string>>>> values, CancellationToken cToken)
    {
        SetSchemaName(DataSetType.OrgStructure);
        if (organizationalStructure == null || organizationalStructure.DataSets.Count==0)
            throw new NotFoundException($"OrganizationalStructure not found");
        // Nothing is inserted when every owner has an empty row list. The null-or-empty structure
        // check above still runs first and can throw.
        if (values.All(v => v.Value.Count == 0))
            return;
        string propertyTableName = $"{_dialect.QuoteIdentifier(_schemaName)}.{_dialect.QuoteIdentifier("ProperyTable")}";

        DataSet[] ohsTableRelationShip =
            organizationalStructure.DataSets.Where(v => !v.IsAdditionalTable && !v.IsBusinessRoleRelatedTable).ToArray();

        List<string> columns = [.. ohsTableRelationShip.Select(v => DataSetConstants.PropertyTable.FkColumnName(v.Id))];
        //data owner
        columns.Add(DataSetConstants.PropertyTable.FkColumnName());
        var builder = new InsertQueryBuilder(_dialect)
            .WithTableName(propertyTableName);

        // One reusable buffer holds a row: slots 0..n-1 follow ohsTableRelationShip, and slot n
        // holds the owner id.
        object[] entities = new object[ohsTableRelationShip.Length + 1];

        foreach (var property in values)
        {
            
            foreach (var value in property.Value)
            {
                entities[ohsTableRelationShip.Length] = property.Key;
                for (int i = 0; i < ohsTableRelationShip.Length; i++)
                {
                    var table = ohsTableRelationShip[i];
                    // When a row has several pairs for one data set, the last one wins. A missing
                    // data set yields the default pair, whose Value is null. Example: with data
                    // sets [A, B], owner 7 and row [(A,"x"),(A,"y")], the buffer becomes ["y",
                    // null, 7].
                    var item = value.LastOrDefault(v => v.Key == table.Id);
                    entities[i] = item.Value;

                }
                builder.Values(entities);
                Array.Clear(entities);
            }
        }


        // Columns are set after all Values calls and before Build, and their order matches the
        // buffer order above.
        string sqlQuery = builder.Columns([.. columns]).Build();

        _logger.LogDebug("Constructed SQL Query: {SqlQuery}", sqlQuery);
        var parameters = builder.GetParameters();
        await _sqlDatabaseService.ExecuteQueryAsync(sqlQuery, cToken, parameters);
    }
    /// <summary>
    /// Deletes every ProperyTable row whose owner FK column is in existedEntity, using one IN
    /// filter with the ids as parameters.
    /// </summary>
    private async Task DeleteTreePropertiesAsync(
        HashSet<int> existedEntity,
        CancellationToken cToken)
    {
        SetSchemaName(DataSetType.OrgStructure);
        string propertyTableName = $"{_dialect.QuoteIdentifier(this._schemaName)}.{_dialect.QuoteIdentifier("ProperyTable")}";

        var builder = new DeleteQueryBuilder(_dialect)
            .WithTableName(propertyTableName)
            .WhereMultiplyValues(DataSetConstants.PropertyTable.FkColumnName(), Application.Specifications.DataSet.FilterOperator.In, [.. existedEntity.Cast<object>()]);
        string sqlQuery = builder.Build();

        _logger.LogDebug("Constructed SQL Query: {SqlQuery}", sqlQuery);
        var parameters = builder.GetParameters();
        // Execute the query
        await _sqlDatabaseService.ExecuteQueryAsync(sqlQuery, cToken, parameters);
    }

    /// <summary>
    /// Returns property DTOs grouped by owner id. It returns null when the structure is missing or
    /// has no data sets, when no ids are requested, or when the query returns no rows. The
    /// structure's template chooses between the simple and the flexible query.
    /// </summary>
    public async Task<Dictionary<int, List<TreePropertyDto>>?> GetTreePropertyLegacyAsync(
        OrganizationalStructure organizationalStructure,
        int[] propertyIds,
        CancellationToken cToken) {
        SetSchemaName(DataSetType.OrgStructure);
        if (organizationalStructure == null || organizationalStructure.DataSets.Count == 0 || propertyIds.Length==0)
            return null;

        // name alias
        var selectedEntity = new List<(string Alias, Guid FieldDataSetId, string FieldNameAlias)>();
        // "selfReferenceField" is the column name given to the query, and it is read back below as
        // the parent name.
        Dictionary<string, object>[] results = organizationalStructure.OrgStructureTemplate == OrgStructureTemplate.SimplePattern
            ? await this.GetSimpleTreePropertyLegacyAsync(organizationalStructure, propertyIds, "selfReferenceField", selectedEntity, cToken)
            : await this.GetFlexibleTreePropertyLegacyAsync(organizationalStructure, propertyIds, "selfReferenceField", selectedEntity, cToken);
        if (results.Length == 0) return null;


        // result
        var treePropertiesById = new Dictionary<int, List<TreePropertyDto>>();
        List<string?> nameAlias = [];
        foreach (var row in results)
        {
            TreePropertyDto entity = new();

            #region selectedEntity
            // Only selected entities whose value column is non-null count. Each one adds a (data
            // set id, value) pair and queues its display name in nameAlias.
            foreach (var field in selectedEntity)
            {
                object? fieldName = row.TryGetValue(field.Alias, out var name) ? name : null;
                if (fieldName != null)
                {
                    var alias = row.TryGetValue(field.FieldNameAlias, out var a) ? a?.ToString() : null;
                    entity.SelectedEntity.Add(new KeyValuePair<Guid, string?>(field.FieldDataSetId, fieldName?.ToString()));
                    nameAlias.Add(alias);
                }
            }

            // With one name, that name becomes Name, and the row's selfReferenceField value, if
            // present, becomes the only additional name. With several names, the last becomes Name
            // and the earlier ones become additional names in order: ["Plant","Line","Cell"] gives
            // Name "Cell" and AdditionalNames ["Plant","Line"].
            if (nameAlias.Count == 1)
            {
                entity.Name = nameAlias[0];
                object? parentName = row.TryGetValue("selfReferenceField", out var sre) ? sre : null;
                if (parentName != null)
                {
                    entity.AdditionalNames.Add(parentName?.ToString());
                }
            }
                
            else if (nameAlias.Count>1)
            {
                entity.Name = nameAlias[^1];
                for(int i = 0; i < nameAlias.Count - 1; i++)
                {
                    entity.AdditionalNames.Add(nameAlias[i]?.ToString());
                }
            }
            // nameAlias is shared across rows, so it is emptied before the next row.
            nameAlias.Clear();
            #endregion
            #region add to result
            // A row without the owner FK column is filed under id 0.
            int propertyId = row.TryGetValue(DataSetConstants.PropertyTable.FkColumnName(), out var id) ? Convert.ToInt32(id) : 0;
            // Rows with no selected values still register their owner id with an empty list, so
            // such ids appear in the result without entries.
            if (entity.SelectedEntity.Count == 0)
            {
                if (!treePropertiesById.ContainsKey(propertyId))
                {
                    treePropertiesById.Add(propertyId, []);
                }
                continue;
            }
            if (treePropertiesById.TryGetValue(propertyId, out var list))
                list!.Add(entity!);
            else
                treePropertiesById.Add(propertyId, [entity]);
            #endregion
        }
        return treePropertiesById;
    }

        #endregion
    }
