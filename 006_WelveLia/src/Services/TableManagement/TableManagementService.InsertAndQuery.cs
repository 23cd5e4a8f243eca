/*
 * Handles the row-level and DDL work on the physical tables behind data sets: bulk inserting rows,
 * dropping a data set's table along with its relationship records, running joined, filtered,
 * sorted and paged reads, checking whether a column value is unused, and adding composite foreign
 * keys after a cycle check. Most methods first call SetSchemaName, which sets the shared
 * _schemaName field that later steps read; DeletePropertyTableAsync does not call it and uses
 * whatever schema was set last. SQL text comes from the dialect-aware query builders and runs
 * through _sqlDatabaseService, while relationship metadata is read and changed through
 * _unitOfWork. In GetDataAsync, one QueryContext holds every table alias, and one ColumnAliasMap
 * links the select aliases to sorting and to the result keys.
 */
using MapsterMapper;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.DDLQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    public async Task InsertRowsAsync(
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        DataSetType dataSetType,
        CancellationToken cToken)
    {
        // Sets the shared _schemaName for this data set type before any SQL for the insert is
        // built.
        SetSchemaName(dataSetType);

        _logger.LogInformation("Добавление {RowCount} новых строк в DataSet с ID: {DataSetId}", rowsData.Count, dataSetId);

        // One statement and one parameter list are built for all rows, so the whole batch is sent
        // in a single ExecuteNonQueryAsync call.
        var (sql, parameters) = await BuildBulkInsertSqlAsync(
            dataSetId,
            rowsData,
            cToken);

        await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken, parameters.ToArray());
        
        _logger.LogInformation("Добавление строк в DataSet с ID: {DataSetId} завершено успешно", dataSetId);
    }

    public async Task DeleteTableAsync(Guid dataSetId, DataSetType dataSetType, CancellationToken cToken)
    {
        SetSchemaName(dataSetType);

        // An empty id is rejected before any database access.
        if (dataSetId == Guid.Empty)
        {
            throw new ArgumentException(_localizer["InvalidDataSetId"], nameof(dataSetId));
        }
        
        var dataSet = await _unitOfWork.DataSets.GetByIdAsync(dataSetId, cToken);
        if (dataSet == null)
        {
            throw new NotFoundException(_localizer["DataSetNotFound", dataSetId]);
        }
        // Relationships are collected in both directions: those on the data set's
        // ChildRelationships, and those stored with this data set as the child, so no relationship
        // record still points at the table being dropped.
        var childRelationships = dataSet.ChildRelationships;
        var parentRelationships = await _unitOfWork.DataSetRelationships.FindAsync(r => r.ChildDataSetId == dataSetId, cToken);

        if (childRelationships is not null && childRelationships.Any())
        {
            foreach (var relationship in childRelationships)
            {
                _unitOfWork.DataSetRelationships.Remove(relationship);
            }
        }

        if (parentRelationships is not null && parentRelationships.Any())
        {
            foreach (var relationship in parentRelationships)
            {
                _unitOfWork.DataSetRelationships.Remove(relationship);
            }
        }
        
        // The drop is issued after the relationship removals have been registered with the unit of
        // work.
        var tableNameToDrop = GetTableNameWithSchema(dataSet.Id);
        var dropQueryBuilder = new DropTableQueryBuilder(_dialect).WithTableName(tableNameToDrop);
        var dropSql = dropQueryBuilder.Build();
        var dropParameters = dropQueryBuilder.GetParameters();
        await _sqlDatabaseService.ExecuteNonQueryAsync(dropSql, cToken, dropParameters);
        
        _logger.LogInformation("Удалена таблица DataSet: {TableName}", tableNameToDrop);
    }
    public async Task DeletePropertyTableAsync(
        CancellationToken cToken)
    {
        // Uses the current _schemaName without resetting it, quoting the schema and the table name
        // separately and joining them with a dot.
        var tableNameToDrop = _dialect.QuoteIdentifier(_schemaName) + "." + _dialect.QuoteIdentifier("ProperyTable");
        var dropQueryBuilder = new DropTableQueryBuilder(_dialect).WithTableName(tableNameToDrop);
        var dropSql = dropQueryBuilder.Build();
        var dropParameters = dropQueryBuilder.GetParameters();
        await _sqlDatabaseService.ExecuteNonQueryAsync(dropSql, cToken, dropParameters);

        _logger.LogInformation("Удалена таблица DataSet: {TableName}", tableNameToDrop);
    }

    public async Task<IEnumerable<Dictionary<string, object?>>> GetDataAsync(
        Guid baseDataSetId,
        JoinSpecification[] joins,
        SortSpecification[] sortSpecifications,
        FilterSpecification[] filterSpecifications,
        PaginationSpecification pagination,
        DataSetType dataSetType,
        string[] pinnedIds,
        CancellationToken cToken)
    {
        SetSchemaName(dataSetType);
        // 1. Проверяем базовый DataSet
        ValidateBaseDataSetId(baseDataSetId);

        // Создаём контекст один раз для всего запроса
        var mainContext = new QueryContext(_dialect);

        // Получаем имена основных таблиц с использованием контекста
        var baseDataSet = await GetDataSetAsync(baseDataSetId, cToken);
        // The base table is registered first in the shared context, and join tables are registered
        // after it, so each table gets one alias for the whole query.
        var baseTableName = GetTableNameWithSchema(baseDataSetId);
        var baseTableAlias = mainContext.RegisterTableAlias(baseTableName);

        // Собираем все DataSet для JOIN
        var joinDataSets = await LoadJoinDataSetsAsync(joins, cToken);

        // Получаем полные имена для таблиц JOIN и регистрируем 
        var joinDataSetsWithAlias = joinDataSets.Select(v =>
            (v, mainContext.RegisterTableAlias(GetTableNameWithSchema(v.Id)))).ToList();

        // The existence check takes the unqualified base table name, unlike the schema-qualified
        // name used for the aliases.
        await ValidateTablesExistAsync(GetTableName(baseDataSetId), joinDataSets, cToken);

        var columnAliases = new ColumnAliasMap();

        // BuildSelectFields fills columnAliases, which later turns sort field names into aliases
        // and maps the result keys back to full names.
        var selectFields = BuildSelectFields(baseDataSet, joinDataSets, mainContext, true, true, columnAliases);

        // Создание основного запроса
        var builder = new SelectQueryBuilder(_dialect, mainContext)
            .WithTableName(baseTableName, baseTableAlias)
            .Select([.. selectFields]);

        if (joins != null && joins.Length > 0)
        {
            foreach (var join in joins)
            {
                // The lookup assumes LoadJoinDataSetsAsync returned a data set for every
                // JoinDataSetId in joins.
                var (joinDataSet, joinDataSetAlias) =
                    joinDataSetsWithAlias.FirstOrDefault(jd => jd.v.Id == join.JoinDataSetId);
                var joinTableName = GetTableNameWithSchema(joinDataSet.Id);

                // Each field pair becomes an equality between the base alias and the join alias;
                // pairs (Id, ParentId) and (Code, Code) give "base"."Id" = "join"."ParentId" AND
                // "base"."Code" = "join"."Code".
                var conditions = join.Fields.Select(v =>
                    $"{_dialect.QuoteIdentifier(baseTableAlias)}.{_dialect.QuoteIdentifier(v.BaseFieldName.Name)} = " +
                    $"{_dialect.QuoteIdentifier(mainContext.GetTableAlias(joinTableName))}.{_dialect.QuoteIdentifier(v.JoinFieldName.Name)}");

                var onCondition = string.Join(" AND ", conditions);
                builder.Join(join.JoinType, joinTableName, joinDataSetAlias, onCondition);
            }
        }

        if (filterSpecifications.Length > 0)
        {
            var whereParameters = await BuildWhereClauseAsync(
                filterSpecifications,
                mainContext,
                cToken);

            // Применяем WHERE-фильтры
            foreach (var (column, filterOperator, itemValues) in whereParameters)
            {
                // In and NotIn take every value of the filter; all other operators use only
                // the first value.
                if (filterOperator is FilterOperator.In or FilterOperator.NotIn)
                {
                    builder.WhereMultiplyValues(column, filterOperator, itemValues.ToArray());
                }
                else
                {
                    // First throws on an empty sequence, so these operators need at least one
                    // value.
                    builder.Where(column, filterOperator, itemValues.First());
                }
            }
        }

        // Сортировка
        foreach (var sort in sortSpecifications)
        {
            // Sorts are added in array order, so earlier specifications take precedence; the field
            // name is resolved to its select alias.
            builder.OrderBy(columnAliases.ResolveAlias(sort.FieldName), sort.SortDirection == SortDirection.Ascending);
        }

        // Пагинация
        if (pagination != null && pagination.IsValid())
        {
            // Pinned ids are considered only when paging is valid, and ProcessPinnedRowsAsync then
            // builds and runs the query itself, so the Limit and Offset below are skipped.
            if (pinnedIds.Length > 0)
            {
                var pinnedResult = await ProcessPinnedRowsAsync(mainContext, builder, baseTableName, baseTableAlias,
                    selectFields, pinnedIds, baseDataSet, pagination, cToken);
                return columnAliases.RestoreFullNames(pinnedResult);
            }

            // Page numbers start at 1; page 3 with PageSize 20 gives LIMIT 20 OFFSET 40.
            builder.Limit(pagination.PageSize).Offset((pagination.PageNumber - 1) * pagination.PageSize);
        }

        var sql = builder.Build();
        _logger.LogDebug("Constructed SQL Query: {SqlQuery}", sql);

        var parameters = builder.GetParameters();

        var queryResult = await _sqlDatabaseService.ExecuteQueryAsync(sql, cToken, parameters);

        // Result column aliases are mapped back to their full field names before returning.
        return columnAliases.RestoreFullNames(queryResult);
    }
    
    public async Task<bool> CheckDataSetIsUniqueValueAsync(
        Guid dataSetId ,
        Guid fieldId,
        object value,
        DataSetType dataSetType,
        CancellationToken cToken)
    {
        SetSchemaName(dataSetType);

        // Проверка базового DataSet
        ValidateBaseDataSetId(dataSetId);

        var tableName = GetTableNameWithSchema(dataSetId);

        // The field is looked up by its id alone, and its Name becomes the column compared in the
        // query.
        var field = await _unitOfWork.DataSetFields.GetByIdAsync(fieldId, cToken);
        if (field == null)
        {
            throw new BusinessValidationException(_localizer["FieldNotFoundInDataset"]);
        }
        
        var tableExists = await TableExistsAsync(_schemaName, GetTableName(dataSetId), cToken);

        if (!tableExists)
        {
            throw new NotFoundException(_localizer["TableNotFound", _schemaName, tableName]);
        }

        // The value is validated against the field before conversion, so the parameter carries a
        // value converted for that field.
        ValidateFieldValue(field, value);

        var convertedValue = ConvertValue(field, value);
        
        // Table and column names are put into the SQL text as identifiers, while the compared
        // value is passed only as the @value parameter.
        var checkQuery = $@"
            SELECT EXISTS (
                SELECT 1
                FROM {tableName}
                WHERE {_dialect.QuoteIdentifier(field.Name)} = @value
                LIMIT 1
            );";

        var parameters = new[]
        {
            new NpgsqlParameter("@value", convertedValue)
        };
        
        var exists = Convert.ToBoolean(await _sqlDatabaseService.ExecuteScalarAsync(checkQuery, cToken, parameters));
        // EXISTS is true when a matching row is found, so the method returns true only when the
        // value is not yet used in that column.
        return !exists;
    }

    public async Task AddCompositeForeignKeyAsync(
        DataSetRelationship relation, 
        List<DataSetField> fields, 
        CancellationToken cToken)
    {
        // Composite foreign keys are made only by the org-structure skeleton, so in its schema.
        SetSchemaName(DataSetType.OrgStructure);

        if (relation == null)
            throw new BusinessValidationException(_localizer["RelationIsInvalid"]);


        var childTableNameWithSchema = GetTableNameWithSchema(relation.ChildDataSetId); 
        var parentTableNameWithSchema = GetTableNameWithSchema(relation.ParentDataSetId); 
        // Child column names are resolved one field at a time from the child data set, keeping the
        // order of ChildFields so they line up with the referenced columns.
        var childColumnNames = relation.ChildFields
            .Select(x => x.Id)
            .Select(x => GetFieldNameById(relation.ChildDataSetId, x, cToken))
            .ToArray();

        // When a field has no composite-key data set id or field id, a newly generated Guid is
        // passed in its place.
        var referencedColumns = fields.Select(f => GetFieldNameById(f.DatasetIdForCompositeForeignKey ?? Guid.NewGuid(), f.FieldIdForCompositeForeignKey ?? Guid.NewGuid(), cToken)).ToArray();

        if (childColumnNames.Length == 0 || referencedColumns.Length == 0)
        {
            throw new BusinessValidationException(_localizer["CompositeKeyFieldsInvalid"]);
        }

        var relationships = await _unitOfWork.DataSetRelationships.GetAllAsync(cToken);
        
        // Builds a parent-to-children adjacency list from every stored relationship, then adds the
        // proposed edge; with A→B already stored, adding B→A forms a cycle and the method throws
        // before anything is saved or altered.
        var graph = relationships
            .GroupBy(r => r.ParentDataSetId)
            .ToDictionary(g => g.Key, g => g.Select(r => r.ChildDataSetId).ToList());

        if (!graph.ContainsKey(relation.ParentDataSetId))
        {
            graph[relation.ParentDataSetId] = new List<Guid>();
        }

        graph[relation.ParentDataSetId].Add(relation.ChildDataSetId);

        if (SqlBuilderHelper.HasCycle(graph))
        {
            throw new InvalidOperationException(_localizer["CyclicRelationshipDetected"]);
        }


        // The relationship is added to the unit of work before the constraint is created in the
        // database.
        await _unitOfWork.DataSetRelationships.AddAsync(relation, cToken);
        // The constraint name is derived from the joined child column names and both data set ids.
        var constraintName = SqlBuilderHelper.GenerateConstraintName("FK",
            string.Join("_", childColumnNames), relation.ParentDataSetId.ToString(), relation.ChildDataSetId.ToString());
        
        // Создание составного внешнего ключа
        var queryBuilder = new AlterTableQueryBuilder(_dialect)
            .WithTableName(childTableNameWithSchema);
        // Both referential actions are passed as CASCADE, and the ALTER TABLE statement runs
        // without parameters.
        queryBuilder.AddCompositeForeignKeyConstraint(constraintName, childColumnNames,
            parentTableNameWithSchema, referencedColumns, "CASCADE", "CASCADE");
        var sql = queryBuilder.Build();

        await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken);
    }
}
