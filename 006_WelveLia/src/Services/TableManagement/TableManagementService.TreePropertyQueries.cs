/*
 * Builds and runs SQL that reads rows of the org-structure property table for a set of property
 * ids and attaches, for each row, the primary key and main field of every linked dataset table,
 * plus the parent's main field through a self-join on the root dataset. Both methods follow one
 * path: point the shared schema at the org-structure schema, register aliases in one QueryContext,
 * fill a CTE with left joins and aliased columns, derive an isValidPath flag from collected
 * mismatch conditions, then select from the CTE through CASE expressions on that flag. Each method
 * also appends one tuple per joined dataset to the caller's selectedEntity list, which tells the
 * caller which result columns belong to which dataset.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Enums.DataSet;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Conditional;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Extensions;
using DataSetConstants = WelveLia.Shared.Constants.DataSetConstants;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Guid-keyed variant: validates each level of the hierarchy against the level before it in
    /// display order and returns the raw rows of the outer query.
    /// </summary>
    private async Task<Dictionary<string, object>[]> GetSimpleTreePropertyAsync(OrganizationalStructure organizationalStructure, Guid[] propertyIds,
        string selfReferenceFieldAlias, List<(string, Guid, string)> selectedEntity,
        CancellationToken cToken)
    {
        // Must run before _schemaName is read for the property table name below.
        SetSchemaName(DataSetType.OrgStructure);

        // May be null, as the ?. comparison in the loop shows; then no dataset takes the self-join
        // branch.
        var rootDataSet = organizationalStructure.GetRootDataset();
        var queryContext = new QueryContext(_dialect);

        var propertyTableName = _dialect.QuoteIdentifier(_schemaName) + "." + _dialect.QuoteIdentifier("ProperyTable");
        var alias = queryContext.RegisterTableAlias(propertyTableName, "pt");

        // Display order matters, because the else branch compares each dataset with the one right
        // before it in this array.
        var dataSets = organizationalStructure.DataSets.OrderBy(v => v.DisplayOrder)
            .Where(v => v.IsAdditionalTable is false && v.IsBusinessRoleRelatedTable is false).ToArray();
        // Each entry is one parenthesised condition meaning the row's path is broken at that
        // level; they are OR-ed into isValidPath later.
        var exceptConditions = new List<string>();
        var cteBuilder = new SelectQueryBuilder(_dialect, queryContext)
            .WithTableName(propertyTableName, alias);

        // The outer query reads from this CTE by the name "cteName", so both strings must stay
        // equal.
        var withBuilder = new WithQueryBuilder(_dialect, queryContext)
            .AddCte("cteName", cteBuilder);

        // CTE columns start with the property table's Guid FK so the outer query can return it
        // alongside the dataset columns.
        var columns = new List<string>
        {
            $"{_dialect.QuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkGuidColumnName())}",
        };
        
        // One CaseBuilder is reused for every outer column; ResetCase clears the previous
        // expression before each new one.
        var caseBuilderQueryContext = new CaseBuilder(_dialect, queryContext);
        
        // Outer-query columns: the Guid FK as is, then every other column as a CASE on
        // isValidPath, keeping the CTE's alias so result keys match the CTE names.
        var mainColumns = new List<string>
        {
            _dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkGuidColumnName()) ?? "",
            caseBuilderQueryContext
                .ResetCase()
                .When("isValidPath", _dialect.QuoteIdentifier(selfReferenceFieldAlias), false!)
                .Build() + " AS " + _dialect.QuoteIdentifier(selfReferenceFieldAlias),
        };

        for (var i = 0; i < dataSets.Length; i++)
        {
            var dataSet = dataSets[i];
            // LINQ First throws if a dataset has no primary-key or main field, so every included
            // dataset needs both.
            var primaryKeyField = dataSet.Fields.First(f => f.IsPrimaryKey);
            var mainField = dataSet.Fields.First(f => f.IsMain);

            var tableName = GetTableNameWithSchema(dataSet.Id);
            var tableNameAlias = queryContext.RegisterTableAlias(tableName);
            var fkAlias = DataSetConstants.PropertyTable.FkColumnName(dataSet.Id);
            var properTableFkColumn = _dialect.TryQuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(fkAlias);
            var joinCondition =
                $"{properTableFkColumn} = {_dialect.TryQuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(primaryKeyField.Name)}";
            // Left join keeps property rows whose FK for this level is null or points at a missing
            // row; those dataset columns come back null.
            cteBuilder.Join(JoinTypes.Left, tableName, tableNameAlias, joinCondition);

            var primaryKeyFieldBuildField = primaryKeyField.BuildField();
            var mainFieldBuildField = mainField.BuildField();

            mainColumns.Add(caseBuilderQueryContext
                .ResetCase()
                .When("isValidPath", _dialect.QuoteIdentifier(primaryKeyFieldBuildField), false!)
                .Build() + " AS " + _dialect.QuoteIdentifier(primaryKeyFieldBuildField));

            mainColumns.Add(caseBuilderQueryContext
                .ResetCase()
                .When("isValidPath", _dialect.QuoteIdentifier(mainFieldBuildField), false!)
                .Build() + " AS " + _dialect.QuoteIdentifier(mainFieldBuildField));

            columns.Add(
                $"{_dialect.TryQuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(primaryKeyField.Name)} AS {_dialect.QuoteIdentifier(primaryKeyFieldBuildField)}");
            columns.Add(
                $"{_dialect.TryQuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(mainField.Name)} AS {_dialect.QuoteIdentifier(mainFieldBuildField)}");

            // Records (pk alias, dataset id, main alias) in the caller's list in the same order as
            // the joins, so the caller can map result columns back to datasets.
            selectedEntity.Add((primaryKeyFieldBuildField, dataSet.Id, mainFieldBuildField));

            if (dataSet.Id == rootDataSet?.Id)
            {
                // Fixed alias for a second copy of the root table, joined so each root row's
                // parent row is reachable.
                var selfReferenceTableAlias = "selfReferenceTableAlias";
                var selfReferenceFkProperty = dataSet.Fields.First(f => f.IsForeignKey);
                // The root's first foreign-key field is taken as its self-reference: child.fk =
                // parent.pk.
                var fkJoinCondition =
                    $"{_dialect.TryQuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(selfReferenceFkProperty.Name)} = {_dialect.TryQuoteIdentifier(selfReferenceTableAlias)}.{_dialect.QuoteIdentifier(primaryKeyField.Name)}";
                cteBuilder.Join(JoinTypes.Left, tableName, selfReferenceTableAlias, fkJoinCondition);
                // The parent's main field is exposed under the caller-chosen alias, which the
                // outer query wraps in its second column.
                columns.Add(
                    $"{_dialect.TryQuoteIdentifier(selfReferenceTableAlias)}.{_dialect.QuoteIdentifier(mainField.Name)} AS {_dialect.QuoteIdentifier(selfReferenceFieldAlias)}");
            }
            else
            {
                // Reads dataSets[i - 1], so this relies on the root dataset being first in display
                // order.
                var previousDataSet = dataSets[i - 1];
                var previousForeignKeyField = DataSetConstants.PropertyTable.FkColumnName(previousDataSet.Id);
                var previousTableAlias = _dialect.TryQuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(previousForeignKeyField);
                var previousField = dataSet.Fields.First(v => v.IsForeignKey);

                // For order A (root), B: if pt.FK_B is set and B's foreign key differs from
                // pt.FK_A, B's parent disagrees with the recorded A, and this condition is true.
                exceptConditions.Add(
                    $"({ConditionHelper.CreateIsNotNullCondition(_dialect, properTableFkColumn)} AND {ConditionHelper.CreateCondition(_dialect, _dialect.TryQuoteIdentifier(tableNameAlias) + "." + _dialect.QuoteIdentifier(previousField.Name),
                        FilterOperator.NotEqual, previousTableAlias)})");
            }
        }

        // True if any level mismatches, else the fallback; bool.ToString yields "False" and
        // "True", which is what the builder receives as the two results.
        var isValidPathColumn = new CaseBuilder(_dialect, queryContext)
            .When(string.Join(" OR ", exceptConditions), false.ToString(), false)
            .WithElse(true.ToString())
            .Build() + " AS isValidPath";
        columns.Add(isValidPathColumn);

        // Restricts the CTE to the requested property rows by matching the Guid FK column against
        // every id.
        cteBuilder.WhereMultiplyValues(
            _dialect.QuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkGuidColumnName()),
            FilterOperator.In,
            [.. propertyIds.Cast<object>()
            ]);
        cteBuilder.Select([.. columns]);
        
        // The outer query must be set after the loop so mainColumns holds every dataset's columns.
        withBuilder.MainQuery.Select([.. mainColumns]).WithTableName("cteName");
        
        string sqlQuery = withBuilder.Build();
        _logger.LogDebug("Constructed SQL Query: {SqlQuery}",
            sqlQuery);

        // Values collected by the builders while building are passed with the SQL text rather than
        // read from it.
        var parameters = withBuilder.GetParameters();
        var fk = await _sqlDatabaseService.ExecuteQueryAsync(sqlQuery, cToken, parameters);
        
        // Copies the returned rows into an array, one dictionary per row keyed by column alias.
        return [.. fk];
    }

    /// <summary>
    /// Int-keyed variant: keeps additional tables and joins them on several property columns at
    /// once; regular datasets get no per-level mismatch check here.
    /// </summary>
    private async Task<Dictionary<string, object>[]> GetFlexibleTreePropertyLegacyAsync(OrganizationalStructure organizationalStructure, int[] propertyIds,
        string selfReferenceFieldAlias, List<(string, Guid, string)> selectedEntity,
        CancellationToken cToken)
    {
        SetSchemaName(DataSetType.OrgStructure);

        var rootDataSet = organizationalStructure.GetRootDataset();
        var queryContext = new QueryContext(_dialect);

        var propertyTableName = _dialect.QuoteIdentifier(_schemaName) + "." + _dialect.QuoteIdentifier("ProperyTable");
        var alias = queryContext.RegisterTableAlias(propertyTableName, "pt");

        // Unlike the Guid variant, additional tables stay in the array, so dataSets[0..2] below
        // are the first entries of this mixed, display-ordered list.
        var dataSets = organizationalStructure.DataSets.Where(v => v.IsBusinessRoleRelatedTable is false).OrderBy(v => v.DisplayOrder).ToArray();
        var exceptConditions = new List<string>();
        var cteBuilder = new SelectQueryBuilder(_dialect, queryContext)
            .WithTableName(propertyTableName, alias);

        var withBuilder = new WithQueryBuilder(_dialect, queryContext)
            .AddCte("cteName", cteBuilder);

        // Uses the FkColumnName overload without a dataset id as the property row key, here and in
        // the WHERE filter.
        var columns = new List<string>
        {
            _dialect.QuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName()),
        };

        var caseBuilderQueryContext = new CaseBuilder(_dialect, queryContext);
        var mainColumns = new List<string>
        {
            _dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName()) ?? "",
            caseBuilderQueryContext
                .ResetCase()
                .When("isValidPath", _dialect.QuoteIdentifier(selfReferenceFieldAlias), false!)
                .Build() + " AS " + _dialect.QuoteIdentifier(selfReferenceFieldAlias),
        };

        for (var i = 0; i < dataSets.Length; i++)
        {
            var dataSet = dataSets[i];

            var tableName = GetTableNameWithSchema(dataSet.Id);
            // An alias is registered for every dataset, including additional tables joined in the
            // else branch.
            var tableNameAlias = queryContext.RegisterTableAlias(tableName);

            // Regular datasets are joined exactly as in the Guid variant, including the root
            // self-join.
            if (dataSet.IsAdditionalTable is not true)
            {
                var primaryKeyField = dataSet.Fields.First(f => f.IsPrimaryKey);
                var mainField = dataSet.Fields.First(f => f.IsMain);

                var fkAlias = DataSetConstants.PropertyTable.FkColumnName(dataSet.Id);
                var properTableFkColumn = _dialect.TryQuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(fkAlias);
                var joinCondition =
                    $"{properTableFkColumn} = {_dialect.TryQuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(primaryKeyField.Name)}";
                cteBuilder.Join(JoinTypes.Left, tableName, tableNameAlias, joinCondition);

                var primaryKeyFieldBuildField = primaryKeyField.BuildField();
                var mainFieldBuildField = mainField.BuildField();
            
                mainColumns.Add(caseBuilderQueryContext
                    .ResetCase()
                    .When("isValidPath", _dialect.QuoteIdentifier(primaryKeyFieldBuildField), false!)
                    .Build() + " AS " + _dialect.QuoteIdentifier(primaryKeyFieldBuildField));
            
                mainColumns.Add(caseBuilderQueryContext
                    .ResetCase()
                    .When("isValidPath", _dialect.QuoteIdentifier(mainFieldBuildField), false!)
                    .Build() + " AS " + _dialect.QuoteIdentifier(mainFieldBuildField));

                columns.Add(
                    $"{_dialect.TryQuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(primaryKeyField.Name)} AS {_dialect.QuoteIdentifier(primaryKeyFieldBuildField)}");
                columns.Add(
                    $"{_dialect.TryQuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(mainField.Name)} AS {_dialect.QuoteIdentifier(mainFieldBuildField)}");
                
                selectedEntity.Add((primaryKeyFieldBuildField, dataSet.Id, mainFieldBuildField));

                if (dataSet.Id == rootDataSet?.Id)
                {
                    var selfReferenceTableAlias = "selfReferenceTableAlias";
                    var selfReferenceFkProperty = dataSet.Fields.First(f => f.IsForeignKey);
                    var fkJoinCondition =
                        $"{_dialect.TryQuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(selfReferenceFkProperty.Name)} = {_dialect.TryQuoteIdentifier(selfReferenceTableAlias)}.{_dialect.QuoteIdentifier(primaryKeyField.Name)}";
                    cteBuilder.Join(JoinTypes.Left, tableName, selfReferenceTableAlias, fkJoinCondition);
                    columns.Add(
                        $"{_dialect.TryQuoteIdentifier(selfReferenceTableAlias)}.{_dialect.QuoteIdentifier(mainField.Name)} AS {_dialect.QuoteIdentifier(selfReferenceFieldAlias)}");
                }
            }
            else
            {
                // Additional tables with child relationships are tied to the first two datasets;
                // those without are tied to the first three.
                if (dataSet.ChildRelationships.Count > 0)
                {
                    // The first hop of each shortest path gives the additional table's column that
                    // links toward that dataset.
                    var shortestPathFirst = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[0].Id);
                    var shortestPathSecond = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[1].Id);

                    // The row matches only when both link columns equal the property row's FKs for
                    // dataSets[0] and dataSets[1]; indexing [1] needs at least two datasets.
                    var joinCondition =
                        $"{_dialect.QuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(shortestPathFirst[0].Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[0].Id))} " +
                        $"AND {_dialect.QuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(shortestPathSecond[0].Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[1].Id))}";
                    
                    cteBuilder.Join(JoinTypes.Left, tableName, tableNameAlias, joinCondition);
                    
                    // Flags a row whose first two FKs are set but the left join found no
                    // additional row, detected by the joined link column being null.
                    exceptConditions.Add(
                        $"({ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(alias) + "." + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[0].Id)))} AND" +
                        $" {ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(alias) + "." + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[1].Id)))} AND {ConditionHelper.CreateIsNullCondition(_dialect, 
                            _dialect.TryQuoteIdentifier(tableNameAlias) + "." + _dialect.TryQuoteIdentifier(shortestPathFirst[0].Relationship.ChildFields[0].Name))})");
                }
                else
                {
                    // Indexing dataSets[2] needs at least three datasets in the array.
                    var shortestPathFirst = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[0].Id);
                    var shortestPathSecond = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[1].Id);
                    var shortestPathThird = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[2].Id);

                    // This branch uses the last hop of each path instead of the first, joining on
                    // all three property FKs.
                    var joinCondition =
                        $"{_dialect.QuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(shortestPathFirst.Last().Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[0].Id))} " +
                        $"AND {_dialect.QuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(shortestPathSecond.Last().Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[1].Id))} " +
                        $"AND {_dialect.QuoteIdentifier(tableNameAlias)}.{_dialect.QuoteIdentifier(shortestPathThird.Last().Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[2].Id))}";
                    
                    cteBuilder.Join(JoinTypes.Left, tableName, tableNameAlias, joinCondition);
                    
                    // Same broken-path test with three required FKs: all set, yet no additional
                    // row matched.
                    exceptConditions.Add(
                        $"({ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(alias) + "." + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[0].Id)))} AND" +
                        $" {ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(alias) + "." + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[1].Id)))} AND" +
                        $" {ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(alias) + "." + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[2].Id)))} AND {ConditionHelper.CreateIsNullCondition(_dialect, 
                            _dialect.TryQuoteIdentifier(tableNameAlias) + "." + _dialect.TryQuoteIdentifier(shortestPathFirst.Last().Relationship.ChildFields[0].Name))})");
                }
            }
        }

        // Built the same way as in the Guid variant, from only the additional-table conditions.
        var isValidPathColumn = new CaseBuilder(_dialect, queryContext)
            .When(string.Join(" OR ", exceptConditions), false.ToString(), false)
            .WithElse(true.ToString())
            .Build() + " AS isValidPath";
        columns.Add(isValidPathColumn);

        // Filters on the int key column named at the start of the column list.
        cteBuilder.WhereMultiplyValues(_dialect.QuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName()), FilterOperator.In,
            [.. propertyIds.Cast<object>()]);
        cteBuilder.Select([.. columns]);
        
        withBuilder.MainQuery.Select([.. mainColumns]).WithTableName("cteName");

        string sqlQuery = withBuilder.Build();
        _logger.LogDebug("Constructed SQL Query: {SqlQuery}",
            sqlQuery);

        var parameters = withBuilder.GetParameters();
        var fk = await _sqlDatabaseService.ExecuteQueryAsync(sqlQuery, cToken, parameters);
        
        return [.. fk];
    }
}
