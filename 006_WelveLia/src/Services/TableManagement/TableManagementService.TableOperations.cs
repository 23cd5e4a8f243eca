/*
 * Pages a data set's rows with pinned rows placed ahead of the rest, and changes a data set's
 * physical table: adding, renaming, altering and removing columns, building batched UPDATE
 * statements keyed by primary key, and creating or dropping foreign key constraints between data
 * set tables. Each method resolves the schema-qualified table name from the data set id, builds
 * SQL through dialect-aware builders or interpolated strings with quoted identifiers, and runs it
 * through _sqlDatabaseService. Field metadata comes from _unitOfWork, and errors use messages from
 * _localizer. Several methods keep a strict order of statements, such as temporary renames before
 * final ones and dropping a uniqueness constraint before adding its replacement.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using Npgsql;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Base;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.DDLQueryBuilders;

using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Treats the pinned ids as a virtual prefix of the whole result list and fills each page first
    /// from that prefix, then from the regular query shifted back by the pinned count. Example with
    /// PageSize 10 and 3 pinned ids: page 1 gets the 3 pinned rows plus 7 regular rows (LIMIT 7
    /// OFFSET 0); page 2 gets no pinned rows and 10 regular rows at OFFSET 10 − 3 = 7, continuing
    /// right after page 1.
    /// </summary>
    private async Task<IEnumerable<Dictionary<string,object>>> ProcessPinnedRowsAsync(
        QueryContext mainContext,
        SelectQueryBuilder queryBuilder,
        string baseTableName,
        string baseTableAlias,
        List<string> selectFields,
        string[] pinnedIds,
        DataSet baseDataSet,
        PaginationSpecification pagination,
        CancellationToken cToken)
    {
        
        int totalPinned = pinnedIds.Length;
        // Position of the page's first row in the combined list, with PageNumber counted from 1.
        int pageStartIndex = (pagination.PageNumber - 1) * pagination.PageSize;
        // Only the part of the pinned prefix that falls inside this page's range; this is empty
        // once the page starts past the last pinned id.
        string[] pinnedForCurrentPageIds = pinnedIds
            .Skip(pageStartIndex)
            .Take(pagination.PageSize)
            .ToArray(); //ID строк, попавших на текущую страницу (если закреплены есть)

        //Получаем закрепленные строки, которые должны отображаться на текущей странице
        //Дополняем свободные места на странице обычными данными
        int freeSlots = pagination.PageSize - pinnedForCurrentPageIds.Length;
        // Stays empty when pinned rows fill the whole page.
        var regularRowsForCurrentPage = new List<Dictionary<string, object>>();

        // Выполняем запрос для получения закрепленных строк, которые должны быть на текущей странице
        var pinnedForCurrentPage = pinnedForCurrentPageIds.Length > 0
            ? (await GetPinnedRows(baseTableName, baseTableAlias, selectFields, pinnedForCurrentPageIds, baseDataSet, cToken)).ToList()
            : [];

        //Вычисляем сколько обычных записей стоит дополнить на текущей странице
        if (freeSlots > 0)
        {
            // Regular rows start after the pinned prefix, so the pinned count is subtracted and
            // clamped at zero for pages that still show pinned rows.
            int offset = Math.Max(0, pageStartIndex - totalPinned);
            string pkColumnName = GetPrimaryKeyColumnName(mainContext, baseTableName, baseDataSet);

            // First throws if the data set has no primary key field, so a data set without a key
            // cannot use pinning.
            var pkField = baseDataSet.Fields.First(field => field.IsPrimaryKey);
            // Every pinned id is excluded, not only those on this page, so a pinned row never
            // shows up again among the regular rows of any page. Ids are converted to the key
            // field's type and split into chunks of _pinnedIdsQueryChunk, each added as its own
            // NOT IN condition.
            foreach (object?[] pinnedPkChunk in pinnedIds.Select(id => ConvertValue(pkField!, id)).Chunk(_pinnedIdsQueryChunk))
                queryBuilder.WhereMultiplyValues(pkColumnName, FilterOperator.NotIn, pinnedPkChunk);
            // Changes the caller's builder, which keeps whatever filters and sorting the caller
            // already set, so regular rows follow that order.
            queryBuilder.Limit(freeSlots).Offset(offset);

            // Built only after the exclusions and the limit are applied, so the parameters read
            // next include the chunked key values.
            string regularSql = queryBuilder.Build();
            IEnumerable<DbParameter>? regularParams = queryBuilder.GetParameters();

            regularRowsForCurrentPage =
                (await _sqlDatabaseService.ExecuteQueryAsync(regularSql, cToken, regularParams)).ToList();
        }

        // Pinned rows come first; Take caps the page at PageSize.
        var result = pinnedForCurrentPage.Concat(regularRowsForCurrentPage).Take(pagination.PageSize).ToList();
        
        return result;
    }

    /// <summary>
    /// Reads the rows whose primary key is in pinnedIds, using a fresh QueryContext and builder so
    /// its parameters stay separate from the main query's context.
    /// </summary>
    private async Task<IEnumerable<Dictionary<string, object>>> GetPinnedRows(
        string baseTableName, 
        string baseTableAlias, 
        List<string> selectFields, 
        string[] pinnedIds,
        DataSet dataSet,
        CancellationToken cToken)
    {
        QueryContext context = new QueryContext(_dialect);
        SelectQueryBuilder builder = new SelectQueryBuilder(_dialect, context)
            .WithTableName(baseTableName, baseTableAlias)
            .Select(selectFields.ToArray());
        
        var dataSetPkField = dataSet.Fields
            .First(f => f.IsPrimaryKey);
        
        // The key filter goes through BuildWhereClauseAsync, the same path other filters use,
        // which returns (column, operator, values) triples for the builder.
        var whereClause = await BuildWhereClauseAsync([
            new FilterSpecification()
            {
                DataSetId = dataSet.Id,
                FieldName = dataSetPkField.Name,
                Operator = FilterOperator.In,
                Value = pinnedIds.Select(id => ConvertValue(dataSetPkField, id)).ToArray(),
            }
        ], context, cToken);
            
        foreach (var (column, op, values) in whereClause)
        {
            // Set operators take the whole value list; any other operator uses only the first
            // value.
            if (op is FilterOperator.In or FilterOperator.NotIn)
                builder.WhereMultiplyValues(column, op, values.ToArray());
            else
                builder.Where(column, op, values.First());
        }

        string sql = builder.Build();
        IEnumerable<DbParameter>? parameters = builder.GetParameters();
        var result = await _sqlDatabaseService.ExecuteQueryAsync(sql, cToken, parameters);

        return result;
    }

    /// <summary>
    /// Adds one column, mapping the DTO's data type to a database type and passing the nullability,
    /// key, uniqueness and default settings through to the builder.
    /// </summary>
    private async Task AddColumnAsync(Guid dataSetId, DataSetFieldDto field, CancellationToken cToken)
    {
        var tableName = GetTableNameWithSchema(dataSetId);
        var builder = new AlterTableQueryBuilder(_dialect)
            .WithTableName(tableName)
            .AddColumn(
                field.Name,
                _dataTypeMapper.MapToDatabaseType(field.DataType),
                field.IsRequired,
                field.IsPrimaryKey,
                field.IsUnique,
                field.DefaultValue
            );

        var sql = builder.Build();
        var parameters = builder.GetParameters();
        await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken, parameters);
    }
    
    /// <summary>
    /// Renames run in two passes through temporary names so that swaps or chains such as a→b and
    /// b→a never collide with a column that still holds the target name. A change only in letter
    /// case is treated as a rename as well.
    /// </summary>
    private async Task RenameColumnsSafelyAsync(Guid dataSetId, IEnumerable<DataSetFieldDto> fields, CancellationToken cToken)
    {
        var tableName = GetTableNameWithSchema(dataSetId);
        var renames = new List<(string OldName, string NewName, string TempName)>();

        foreach (var field in fields)
        {
            var oldField = await _unitOfWork.DataSetFields.GetByIdAsync(field.Id, cToken)
                           ?? throw new BusinessValidationException(_localizer["FieldNotFoundInDataset"]);

            // The comparison is ordinal, so a field whose name differs only in letter case is
            // still renamed.
            if (!string.Equals(oldField.Name, field.Name, StringComparison.Ordinal))
            {
                // The temporary name comes from the field id in "N" format (32 hex digits, no
                // hyphens), so it differs for every field. Example swap a↔b: pass one gives
                // a→__tmp_X and b→__tmp_Y, pass two gives __tmp_X→b and __tmp_Y→a.
                var tempName = $"__tmp_{field.Id:N}";
                renames.Add((oldField.Name, field.Name, tempName));
            }
        }

        // No statements are sent when no names changed.
        if (renames.Count == 0)
            return;

        // 1-й проход: двигаем все в временные
        foreach (var rename in renames)
        {
            // Each rename is sent as its own statement; all first-pass renames finish before any
            // final name is applied.
            var tempSql = $"ALTER TABLE {tableName} RENAME COLUMN {_dialect.QuoteIdentifier(rename.OldName)} TO {_dialect.QuoteIdentifier(rename.TempName)};";
            await _sqlDatabaseService.ExecuteNonQueryAsync(tempSql, cToken);
        }

        // 2-й проход: переименовываем из временных
        foreach (var (_, newName, tempName) in renames)
        {
            var finalSql = $"ALTER TABLE {tableName} RENAME COLUMN {_dialect.QuoteIdentifier(tempName)} TO {_dialect.QuoteIdentifier(newName)};";
            await _sqlDatabaseService.ExecuteNonQueryAsync(finalSql, cToken);

            _logger.LogInformation("Переименован столбец в \"{NewColumnName}\" в таблице \"{TableName}\".", newName, tableName);
        }
    }
    
    /// <summary>
    /// Brings an existing column in line with the DTO: it recreates the uniqueness constraint when
    /// needed, then sets the type, nullability and default in one ALTER TABLE.
    /// </summary>
    private async Task UpdateColumnAsync(Guid dataSetId, DataSetFieldDto field, CancellationToken cToken)
    {
        var tableName = GetTableNameWithSchema(dataSetId);
        
        // Получаем старое состояние столбца
        var oldField = await _unitOfWork.DataSetFields.GetByIdAsync(field.Id, cToken);
        if (oldField == null)
        {
            throw new BusinessValidationException(_localizer["FieldNotFoundInDataset"]);
        }

        var alterClauses = new List<string>();

        // Обработка имени столбца
        bool isNameChanged = !string.Equals(oldField.Name, field.Name, StringComparison.OrdinalIgnoreCase);
        // Used below as both the target type and the USING cast.
        var dbDataType = _dataTypeMapper.MapToDatabaseType(field.DataType);

        // Обработка уникальности: Проверка на дубликаты перед добавлением ограничения уникальности
        var checkConstraintSql = "SELECT conname FROM pg_constraint WHERE conrelid = @tableName::regclass " +
                                 "AND contype = 'u' AND conkey @> ARRAY[(SELECT attnum FROM pg_attribute WHERE attrelid = @tableName::regclass AND attname = @columnName)];";
        // The catalog query casts the table name to regclass and finds a unique constraint ('u')
        // whose key columns include the attribute number of the named column.
        var checkConstraintParameters = new[]
        {
            new NpgsqlParameter("@tableName", tableName),
            new NpgsqlParameter("@columnName", field.Name)
        };
        // ExecuteScalar gives the first constraint name found, or null when there is none.
        var existingConstraint = (string)(await _sqlDatabaseService.ExecuteScalarAsync(checkConstraintSql, cToken, checkConstraintParameters));
        // Имя ограничения DataSetField без ключа обработки строки
        string uniqueConstraintName = string.Concat("dataset", "_", dataSetId, "_", field.Name, "_key");
        // Quoted once and reused in every clause below.
        string quotedColumnName = _dialect.QuoteIdentifier(field.Name);
        
        // The constraint is rebuilt when the name changed or when the IsUnique flag disagrees with
        // whether a constraint exists. Example: IsUnique true with no constraint adds one;
        // IsUnique false with one existing drops it and adds nothing.
        if (isNameChanged || field.IsUnique != !string.IsNullOrEmpty(existingConstraint))
        {
            if (!string.IsNullOrEmpty(existingConstraint))
            {
                // The old constraint is dropped first so that adding the new one cannot clash with
                // it.
                var dropConstraintSql = $"ALTER TABLE {tableName} DROP CONSTRAINT IF EXISTS {_dialect.QuoteIdentifier(existingConstraint)};";
                await _sqlDatabaseService.ExecuteNonQueryAsync(dropConstraintSql, cToken);
                _logger.LogInformation("Удалено ограничение уникальности \"{ConstraintName}\" для столбца \"{ColumnName}\" в таблице \"{TableName}\"",
                    existingConstraint, oldField.Name, tableName);
            }

            if (field.IsUnique)
            {
                // Добавляем новое ограничение уникальности
                var addConstraintSql = $"ALTER TABLE {tableName} ADD CONSTRAINT {_dialect.QuoteIdentifier(uniqueConstraintName)} UNIQUE ({quotedColumnName});";
                await _sqlDatabaseService.ExecuteNonQueryAsync(addConstraintSql, cToken);
                _logger.LogInformation("Добавлено ограничение уникальности \"{ConstraintName}\" для столбца \"{ColumnName}\" в таблице \"{TableName}\"",
                    uniqueConstraintName, field.Name, tableName);
            }
        }

        // Обработка изменения типа данных
        if (!string.IsNullOrEmpty(dbDataType))
        {
            // The USING cast rewrites stored values into the new type; PostgreSQL rejects the
            // statement if any value cannot be converted.
            alterClauses.Add($"ALTER COLUMN {quotedColumnName} TYPE {dbDataType} USING {quotedColumnName}::{dbDataType}");
        }

        // Обработка обязательности
        if (field.IsRequired)
        {
            // The NOT NULL change is always written, either set or dropped, so the column matches
            // IsRequired whatever its previous state was.
            alterClauses.Add($"ALTER COLUMN {quotedColumnName} SET NOT NULL");
        }
        else
        {
            alterClauses.Add($"ALTER COLUMN {quotedColumnName} DROP NOT NULL");
        }

        // Обработка значения по умолчанию
        if (field.DefaultValue != null)
        {
            // The default is formatted with the same helper the create-table builder uses, so
            // literals look the same as at creation time.
            alterClauses.Add($"ALTER COLUMN {quotedColumnName} SET DEFAULT {CreateTableQueryBuilder.FormatDefaultLiteral(field.DefaultValue)}");
        }
        else
        {
            alterClauses.Add($"ALTER COLUMN {quotedColumnName} DROP DEFAULT");
        }

        if (alterClauses.Any())
        {
            // All clauses go into one statement, so the type, nullability and default changes are
            // applied together.
            var sql = $"ALTER TABLE {tableName} {string.Join(", ", alterClauses)};";
            await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken);
            _logger.LogInformation("Обновлен столбец \"{ColumnName}\" в таблице \"{TableName}\".",
                field.Name, tableName);
        }
    }

    /// <summary>
    /// Drops one column by name through the ALTER TABLE builder.
    /// </summary>
    private async Task RemoveColumnAsync(Guid dataSetId, string fieldName, CancellationToken cToken)
    {
        var tableName = GetTableNameWithSchema(dataSetId);
        
        var builder = new AlterTableQueryBuilder(_dialect)
            .WithTableName(tableName);
        
        builder.RemoveColumn(fieldName);

        var sql = builder.Build();
        var parameters = builder.GetParameters();
        await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken, parameters);
    }
    
    /// <summary>
    /// Returns one string of semicolon-terminated UPDATE statements, one per row, together with a
    /// single parameter list that covers all of them. Row keys are field aliases, not column names.
    /// </summary>
    private async Task<(string SqlCommands, IEnumerable<DbParameter> parameters)> BuildBulkUpdateSqlAsync(
        Guid dataSetId,
        List<Dictionary<string, object>> rowsData,
        List<Dictionary<string, string>>? oldPrimaryKeys,
        CancellationToken cToken)
    {
        if (dataSetId == Guid.Empty)
            throw new ArgumentException(_localizer["InvalidDataSetId"], nameof(dataSetId));
        if (rowsData == null || !rowsData.Any())
            throw new ArgumentException(_localizer["DataCannotBeNullOrEmpty"], nameof(rowsData));

        // Получаем DataSet с полями
        var dataSet = await _unitOfWork.DataSets.GetByIdAsync(dataSetId, cToken);
        if (dataSet == null)
            throw new NotFoundException(_localizer["DataSetNotFound", dataSetId]);
        // Maps field names to aliases so that key fields can be looked up in the alias-keyed rows.
        var nameToAliasMap = GetNameToAliasMapping(dataSet);
        
        string tableName = GetTableNameWithSchema(dataSet.Id);
        var primaryKeyFields = dataSet.Fields!
            .Where(f => f.IsPrimaryKey)
            .ToList();

        // Every UPDATE needs a key-based WHERE, so a data set without a primary key is rejected.
        if (!primaryKeyFields.Any())
            throw new BusinessValidationException(_localizer["DatasetMissingPrimaryKey", dataSet.Name]);

        var sqlBatch = new StringBuilder();
        var parameters = new List<DbParameter>();
        // The counter runs across all rows so parameter names stay unique in the whole batch.
        // Example: a row with 3 cells and 1 key uses param_0..param_2 and id_3, and the next row
        // starts at 4.
        int paramIndex = 0;

        for (int rowIndex = 0; rowIndex < rowsData.Count; rowIndex++)
        {
            var row = rowsData[rowIndex];
            
            // ✅ Валидация: строка содержит минимум все PK
            foreach (var pkField in primaryKeyFields)
            {
                string key = nameToAliasMap[pkField.Name];
                // Each row must carry every key alias, because the WHERE falls back to the row's
                // own key values.
                if (!row.ContainsKey(key))
                    throw new FluentValidation.ValidationException(_localizer["RowMustContainPrimaryKey", pkField.Name]);
            }

            // Получаем старые значения PK (если есть, иначе используем новые)
            var oldPKValues = oldPrimaryKeys != null && rowIndex < oldPrimaryKeys.Count 
                ? oldPrimaryKeys[rowIndex] 
                : null;

            // Строим WHERE по старым значениям PK
            var pkWhereClausesList = new List<string>();
            var updateClausesList = new List<string>();
            // Every cell goes into SET, key columns included, which is what lets a row's primary
            // key be changed.
            foreach (var kvp in row)
            {
                // Находим поле напрямую по Alias
                var field = dataSet.Fields
                    .FirstOrDefault(f => f.Alias.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));

                // Aliases are matched case-insensitively; an alias with no matching field stops
                // the whole batch.
                if (field == null)
                    throw new BusinessValidationException(_localizer["ParentFieldNotFound", kvp.Key, dataSet.Name]);
                ValidateFieldValue(field, kvp.Value);
                // The value is validated, then converted to the field's type; a null result is
                // sent as DBNull.
                object? dbValue = ConvertValue(field, kvp.Value);

                string paramName = $"param_{paramIndex}";
                updateClausesList.Add(
                    $"{_dialect.QuoteIdentifier(field.Name)} = {_dialect.FormatParameterName(paramName)}"
                );
                var dbParam = _dialect.CreateParameter(paramName, dbValue ?? DBNull.Value);
                parameters.Add(dbParam);
                paramIndex++;
            }

            // WHERE clause на основе строк
            foreach (var pkField in primaryKeyFields)
            {
                // Получаем старое значение PK (может отличаться от нового)
                string key = nameToAliasMap[pkField.Name];
                // The old key value for a row is matched by row index and wins when present.
                // Example: row {Id: 5} with old key {Id: 3} gives SET Id = 5 WHERE Id = 3.
                object pkValue = oldPKValues != null && oldPKValues.ContainsKey(key)
                    ? oldPKValues[key]
                    : row[key];
                    
                object? dbPKValue = ConvertValue(pkField, pkValue);

                string pkParamName = $"id_{paramIndex}";
                pkWhereClausesList.Add(
                    $"{_dialect.QuoteIdentifier(pkField.Name)} = {_dialect.FormatParameterName(pkParamName)}"
                );
                var dbPKParam = _dialect.CreateParameter(pkParamName, dbPKValue ?? DBNull.Value);
                parameters.Add(dbPKParam);
                paramIndex++;
            }

            // Строим единый запрос для строки: UPDATE ... WHERE ... + все изменения
            string updateSql =
                $"UPDATE {tableName} " +
                $"SET {string.Join(", ", updateClausesList)} " +
                $"WHERE {string.Join(" AND ", pkWhereClausesList)};";

            sqlBatch.Append(BaseQueryBuilder.Build(updateSql));
        }

        string finalSql = sqlBatch.ToString();
        return (finalSql, parameters);
    }
    
    /// <summary>
    /// Adds a foreign key from the child data set's table to the parent's, using only the first
    /// child field id and the first parent field id of the relationship.
    /// </summary>
    private async Task CreateForeignKeyAsync(DataSetRelationship relationship, CancellationToken cToken)
    {
        string childTableNameWithSchema = GetTableNameWithSchema(relationship.ChildDataSetId);
        string parentTableNameWithSchema = GetTableNameWithSchema(relationship.ParentDataSetId);

        var childDataSet = await _unitOfWork.DataSets.GetByIdAsync(relationship.ChildDataSetId, cToken);


        var childFieldIds = relationship.ChildFields.Select(f => f.Id).ToList();
        var parentFieldIds = relationship.ParentFields.Select(f => f.Id).ToList();

        // The child's key field is looked up first, so a missing field fails before any SQL is
        // built; it also decides the delete rule below.
        var fieldFk = childDataSet.Fields.FirstOrDefault(f => f.Id == childFieldIds.First());
        if (fieldFk is null)
        {
            throw new BusinessValidationException(_localizer["FieldNotFoundInDataSetWithId", childFieldIds.First(), childDataSet.Id]);
        }
        string childColumnName = GetFieldNameById(relationship.ChildDataSetId, childFieldIds.First(), cToken);                                              
        string parentColumnName = GetFieldNameById(relationship.ParentDataSetId, parentFieldIds.First(), cToken);

        // Формирование имени ограничения
        string uniqueDataSetRelationName = $"relation_{relationship.ParentDataSetId}_{relationship.ChildDataSetId}";
        // The name comes from the parent and child ids plus the parent's name;
        // RemoveForeignKeyAsync builds the same name so it can find this constraint.
        string constraintName = SqlBuilderHelper.GenerateConstraintName(
            "FK",
            uniqueDataSetRelationName,
            relationship.ParentDataSet.Name,
            $"{relationship.ParentDataSet.Name}_Id"
        );

        // Child rows are deleted with the parent when the child column is both a foreign and a
        // primary key; otherwise the reference is set to NULL. Updates to the parent key always
        // cascade.
        var builder = new AlterTableQueryBuilder(_dialect)
            .WithTableName(childTableNameWithSchema)
            .AddForeignKeyConstraint(
                constraintName: constraintName,
                columnName: childColumnName,
                referencedTable: parentTableNameWithSchema,
                referencedColumn: parentColumnName,
                onDelete: fieldFk is not null && fieldFk.IsForeignKey && fieldFk.IsPrimaryKey ? "CASCADE" : "SET NULL",
                onUpdate: "CASCADE"
            );

        string sql = builder.Build();
        await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken);
    }
    
    /// <summary>
    /// Drops the foreign key between two data sets by rebuilding the constraint name the same way
    /// CreateForeignKeyAsync does.
    /// </summary>
    private async Task RemoveForeignKeyAsync(DataSetRelationship relationship, CancellationToken cToken)
    {
        string childTableNameWithSchema = GetTableNameWithSchema(relationship.ChildDataSetId);
        
        string uniqueDataSetRelationName = $"relation_{relationship.ParentDataSetId}_{relationship.ChildDataSetId}";
        string constraintName = SqlBuilderHelper.GenerateConstraintName(
            "FK",
            uniqueDataSetRelationName,
            relationship.ParentDataSet.Name,
            $"{relationship.ParentDataSet.Name}_Id"
        );

        var builder = new AlterTableQueryBuilder(_dialect)
            .WithTableName(childTableNameWithSchema)
            .DropForeignKeyConstraint(constraintName);

        string sql = builder.Build();
        await _sqlDatabaseService.ExecuteNonQueryAsync(sql, cToken);
    }
}
