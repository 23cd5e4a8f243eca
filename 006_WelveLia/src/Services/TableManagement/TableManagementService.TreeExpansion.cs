/*
 * Builds and runs SQL that loads one level of an organizational-structure tree for a set of parent
 * keys, plus a recursive text search over one dataset. ExpandFlexibleTree and ExpandSimpleTree
 * both read the keys that expandHelper holds for the dataset at index-1 in dataSets. They filter
 * the current dataset's rows by those keys and return the dataset together with the rows the query
 * yields. The flexible variant reaches its rows through a chain of left joins along the shortest
 * relationship path to the root dataset. The simple variant filters directly on the current
 * table's foreign key. BuildRecursiveSearchQueryFromBottom starts from rows whose main field
 * matches the text and follows foreign keys upward, tagging each row with a depth.
 */
using System.Threading.Tasks;
using FluentValidation;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using Enums = WelveLia.Application.Enums;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace WelveLia.Services.TableManagement
{
    public partial class TableManagementService : ITableManagementService
    {
        /// <summary>
        /// Selects the current dataset's rows, left-joined along its shortest path to the root
        /// dataset, and restricts them by the previous level's keys. When no next dataset exists,
        /// it also restricts them by the root keys. The parent identifiers it selects under fixed
        /// aliases (OrgStructId, and also PositionId at the last level) let the caller attach each
        /// row to its place in the tree.
        /// </summary>
        private async Task<ExpandTreeToDepthDto> ExpandFlexibleTree(OrganizationalStructure organizationalStructure, DataSet[] dataSets,
                           DataSet dataSet, ExpandTreeHelper expandHelper, DataSet nextDataSet, int index, CancellationToken cToken)
        {
            // Sets the schema to the org-structure one before any table name is built below.
            SetSchemaName(DataSetType.OrgStructure);
            var commonNode = organizationalStructure.GetRootDataset();
            // index must be at least 1, because the previous level's keys are the filter values
            // for this query.
            var previousHierarchicalDataSet = dataSets[index - 1];
            var keys = expandHelper.Keys[previousHierarchicalDataSet.Id];
            // Each path node carries a relationship and a direction; together they decide which
            // end of the relationship is the table being reached.
            var path = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, commonNode.Id);
            var tableName = GetTableNameWithSchema(dataSet.Id);
            var joinDataSetSchema = new List<JoinSpecification>();
            var anyNext = nextDataSet != null;
            var mainContext = new QueryContext(_dialect);
            foreach (var node in path)
            {
                // For a Child step the joined table is the relationship's child dataset, otherwise
                // its parent dataset.
                var joinTable = node.Direction == Direction.Child ? node.Relationship.ChildDataSet : node.Relationship.ParentDataSet;
                // The alias is registered here, during the loop, so later GetTableAlias lookups
                // for tables on the path can find it.
                mainContext.RegisterTableAlias(GetTableNameWithSchema(joinTable.Id));
                joinDataSetSchema.Add(new()
                {
                    JoinDataSetId = joinTable.Id,
                    JoinType = Enums.DataSet.JoinTypes.Left,
                    Fields = node.Relationship.ParentFields.BuildJoinFields(node.Relationship.ChildFields),
                });
            }

            // At the last level it also joins the previous hierarchical dataset, so that both its
            // key and its predecessor's key can be selected further down.
            if (!anyNext)
            {
                var previousDataSet = organizationalStructure.GetPreviousHierarchicalDataSet(dataSet);
                var previousPath = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, previousDataSet.Id);
                // Takes the first step whose target is not an additional table; First throws if
                // every step leads to one.
                var validNode = previousPath.First(v =>
                {
                    var child = v.Direction == Direction.Child ? v.Relationship.ChildDataSet : v.Relationship.ParentDataSet;
                    return !child.IsAdditionalTable;
                });
                var joinTable = validNode.Direction == Direction.Child ? validNode.Relationship.ChildDataSet : validNode.Relationship.ParentDataSet;
                mainContext.RegisterTableAlias(GetTableNameWithSchema(joinTable.Id));
                joinDataSetSchema.Add(new()
                {
                    JoinDataSetId = joinTable.Id,
                    JoinType = Enums.DataSet.JoinTypes.Left,
                    Fields = validNode.Relationship.ParentFields.BuildJoinFields(validNode.Relationship.ChildFields),
                });
            }

            // The main table's alias is registered after the joined tables have been registered.
            var tableAlias = _dialect.QuoteIdentifier(mainContext.RegisterTableAlias(tableName));
            var fieldsToSelect = new List<string>();
            var subQuerySpecs = new List<SubQuerySpecification>();

            // With a next level present, a subquery spec built from the first relationship step
            // toward the next dataset is added to the selected columns.
            if (anyNext)
            {
                var previousHierarchicalDataSet_Narrow = organizationalStructure.GetPreviousHierarchicalDataSet(dataSet);
                var pathToNextDataset = path.First();
                var filteredNodeRelationship = pathToNextDataset.Direction == Direction.Child ? pathToNextDataset.Relationship.ChildDataSet : pathToNextDataset.Relationship.ParentDataSet;
                // The search starts from the table at the first path node, not from the current
                // dataset.
                var expandPathDownwards = organizationalStructure.FindShortestPathWithDetails(filteredNodeRelationship.Id, nextDataSet.Id);
                subQuerySpecs.Add(SubQuerySpecification.BuildJoinSpecByDataSetRelation(expandPathDownwards.First()));
                // The previous dataset's primary key is exposed as OrgStructId; the alias lookup
                // depends on that table having been registered during the path loop.
                fieldsToSelect.Add($"{_dialect.QuoteIdentifier(mainContext.GetTableAlias(GetTableNameWithSchema(previousHierarchicalDataSet_Narrow.Id)))}.{_dialect.QuoteIdentifier(previousHierarchicalDataSet_Narrow.Fields.First(v => v.IsPrimaryKey).Name)} as {_dialect.QuoteIdentifier("OrgStructId")}");
            }
            else
            {
                // At the last level, two ancestors are exposed: the immediate previous dataset's
                // key as PositionId, and the one before it as OrgStructId.
                var previousHierarchicalDataSet_Narrow = organizationalStructure.GetPreviousHierarchicalDataSet(dataSet);
                var previousPreviousDataSet_Narrow = organizationalStructure.GetPreviousHierarchicalDataSet(previousHierarchicalDataSet_Narrow);
                fieldsToSelect.Add($"{_dialect.QuoteIdentifier(mainContext.GetTableAlias(GetTableNameWithSchema(previousHierarchicalDataSet_Narrow.Id)))}.{_dialect.QuoteIdentifier(previousHierarchicalDataSet_Narrow.Fields.First(v => v.IsPrimaryKey).Name)} as {_dialect.QuoteIdentifier("PositionId")}");
                fieldsToSelect.Add($"{_dialect.QuoteIdentifier(mainContext.GetTableAlias(GetTableNameWithSchema(previousPreviousDataSet_Narrow.Id)))}.{_dialect.QuoteIdentifier(previousPreviousDataSet_Narrow.Fields.First(v => v.IsPrimaryKey).Name)} as {_dialect.QuoteIdentifier("OrgStructId")}");
            }

            // Appends the current dataset's own columns plus any subquery columns from
            // subQuerySpecs, after the identifier columns.
            fieldsToSelect.AddRange(BuildSelectFieldsWithSubQuery(mainContext, dataSet, [], subQuerySpecs, organizationalStructure, DataSetType.OrgStructure));
            var queryBuilder = new SelectQueryBuilder(_dialect)
                               .WithTableName(tableName, tableAlias);
            if (joinDataSetSchema.Count != 0)
            {
                foreach (var join in joinDataSetSchema)
                {
                    // Each pair of join fields becomes "alias.col = alias.col"; two pairs, for
                    // example, give "a.x = b.y AND a.z = b.w" as the ON condition.
                    var fields = join.Fields.Select(f =>
                        $"{_dialect.QuoteIdentifier(mainContext.RegisterTableAlias(GetTableNameWithSchema(f.BaseFieldName.DataSet.Id)))}.{_dialect.QuoteIdentifier(f.BaseFieldName.Name)} " +
                        $"= {_dialect.QuoteIdentifier(mainContext.RegisterTableAlias(GetTableNameWithSchema(f.JoinFieldName.DataSet.Id)))}.{_dialect.QuoteIdentifier(f.JoinFieldName.Name)}");
                    // First throws if the join target is not among the structure's datasets.
                    var joinDataSet = organizationalStructure.DataSets.First(v => v.Id == join.JoinDataSetId);
                    var tableNameOfJoinDataset = GetTableNameWithSchema(joinDataSet.Id);
                    var aliasOfJoinDataSet = mainContext.RegisterTableAlias(tableNameOfJoinDataset);
                    queryBuilder.Join(join.JoinType, tableNameOfJoinDataset, aliasOfJoinDataSet, string.Join(" AND ", fields));
                }
            }

            // The previous dataset's primary key is the filter column, and each key value is
            // converted to that field's type through ConvertValue.
            var previousPk = previousHierarchicalDataSet.Fields.First(v => v.IsPrimaryKey);
            queryBuilder.WhereMultiplyValues($"{_dialect.TryQuoteIdentifier(mainContext.GetTableAlias(GetTableNameWithSchema(previousHierarchicalDataSet.Id)))}.{_dialect.QuoteIdentifier(previousPk.Name)}",
                            Application.Specifications.DataSet.FilterOperator.Equal, [.. keys.Select(v => ConvertValue(previousPk, v.Value))]);
            // At the last level, rows are additionally limited to root records whose keys are held
            // for the root dataset in expandHelper.
            if (!anyNext)
            {
                var rootPk = commonNode.Fields.First(v => v.IsPrimaryKey);
                queryBuilder.WhereMultiplyValues($"{_dialect.TryQuoteIdentifier(mainContext.GetTableAlias(GetTableNameWithSchema(commonNode.Id)))}.{_dialect.QuoteIdentifier(rootPk.Name)}",
                                Application.Specifications.DataSet.FilterOperator.Equal, [.. expandHelper.Keys[commonNode.Id].Select(v => ConvertValue(rootPk, v.Value))]);
            }

            // Rows are ordered by the current dataset's main field, which requires exactly such a
            // field to exist for First to succeed.
            var queryAsString = queryBuilder.Select([.. fieldsToSelect])
                                            .OrderBy(_dialect.QuoteIdentifier(mainContext.GetTableAlias(tableName)) + "." + _dialect.QuoteIdentifier(dataSet.Fields.First(v => v.IsMain).Name), true)
                                            .Build();
            _logger.LogDebug("Constructed SQL Query: {SqlQuery}", queryAsString);
            var queryParameters = queryBuilder.GetParameters();
            // The builder's collected parameters are passed alongside the SQL text.
            var queryResult = await _sqlDatabaseService.ExecuteQueryAsync(queryAsString, cToken, queryParameters);
            return new(dataSet, queryResult);
        }

        /// <summary>
        /// Expands a simple tree structure by retrieving nested organizational data up to the next specified dataset.
        /// This method builds and executes a SQL query to fetch related records from child datasets using
        /// parent-child relationship keys, handling hierarchical data expansion for organizational structures.
        /// </summary>
        /// <param name="organizationalStructure">The organizational structure containing all datasets and relationships.</param>
        /// <param name="dataSets">Array of all datasets available for expansion.</param>
        /// <param name="dataSet">The current dataset being expanded.</param>
        /// <param name="expandHelper">Helper object containing keys and data for tree expansion operations.</param>
        /// <param name="nextDataSet">The next dataset in the expansion chain, or null if at the end.</param>
        /// <param name="index">The current index in the expansion process.</param>
        /// <param name="cancellation">Cancellation token for async operation.</param>
        /// <returns>An <see cref="ExpandTreeToDepthDto"/> containing the current dataset and its expanded child data.</returns>
        private async Task<ExpandTreeToDepthDto> ExpandSimpleTree(OrganizationalStructure organizationalStructure, DataSet[] dataSets,
                           DataSet dataSet, ExpandTreeHelper expandHelper, DataSet nextDataSet, int index, CancellationToken cancellation)
        {
            // Sets the schema to the org-structure one before the table name is built.
            SetSchemaName(DataSetType.OrgStructure);
            var previousHierarchicalDataSet = dataSets[index - 1];
            // The previous level's keys are matched against this dataset's foreign key below, with
            // no join.
            var keys = expandHelper.Keys[previousHierarchicalDataSet.Id];
            var queryContext = new QueryContext(_dialect);
            var tableName = GetTableNameWithSchema(dataSet.Id);
            var tableAlias = queryContext.RegisterTableAlias(tableName);
            var subQuerySpecs = new List<SubQuerySpecification>();
            // When a next level exists, one subquery spec is added from the first step toward it.
            // Here the child fields are the base side and the parent fields the join side, the
            // reverse of the order used in ExpandFlexibleTree.
            if (nextDataSet != null)
            {
                var path = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, nextDataSet.Id).First();
                subQuerySpecs.Add(new()
                {
                    DataSet = nextDataSet,
                    JoinSpecifications = [],
                    Fields = path.Relationship.ChildFields.BuildJoinFields(path.Relationship.ParentFields)
                });
            }

            var fieldsToSelect = BuildSelectFieldsWithSubQuery(queryContext, dataSet, [], subQuerySpecs, organizationalStructure, DataSetType.OrgStructure);
            // Uses the first foreign-key field of the dataset; First throws if the dataset has
            // none.
            var foreignKey = dataSet.Fields.First(v => v.IsForeignKey);
            var queryBuilder = new SelectQueryBuilder(_dialect)
                               .WithTableName(tableName, tableAlias)
                               .Select([.. fieldsToSelect])
                               .OrderBy(_dialect.QuoteIdentifier(tableAlias) + "." + _dialect.QuoteIdentifier(dataSet.Fields.First(v => v.IsMain).Name), true)
                               .WhereMultiplyValues($"{_dialect.TryQuoteIdentifier(tableAlias)}.{_dialect.TryQuoteIdentifier(foreignKey.Name)}",
                                         Application.Specifications.DataSet.FilterOperator.Equal,
                                         [.. keys.Select(v => ConvertValue(foreignKey, v.Value))]);
            var queryAsString = queryBuilder.Build();
            var queryResult = await _sqlDatabaseService.ExecuteQueryAsync(queryAsString, cancellation, queryBuilder.GetParameters());
            return new(dataSet, queryResult);
        }

        /// <summary>
        /// Builds a recursive CTE named "recursive": the anchor selects rows whose main field
        /// contains searchText, and each recursive step adds the row that the previous row's
        /// foreign key points to. For example, a match gets depth 1, its parent depth 2 and its
        /// grandparent depth 3.
        /// </summary>
        private async Task<IEnumerable<Dictionary<string, object>>> BuildRecursiveSearchQueryFromBottom(DataSet dataSet, string searchText, CancellationToken cToken)
        {
            SetSchemaName(DataSetType.OrgStructure);
            var parentQueryContext = new QueryContext(_dialect);
            // The recursive part uses its own context, built on top of the parent context, so that
            // it can register a separate "child" alias for the same table.
            var recursiveQueryContext = new QueryContext(_dialect, parentQueryContext);
            // The CTE's registered alias is used to prefix depth and the foreign-key reference in
            // the recursive step.
            var cteName = parentQueryContext.RegisterTableAlias("recursive");
            var withRecursiveQueryBuilder = new WithRecursiveQueryBuilder(_dialect, parentQueryContext).WithCteName("recursive");
            var tableName = GetTableNameWithSchema(dataSet.Id);
            var tableAlias = parentQueryContext.RegisterTableAlias(tableName, "parent");
            var childTableAlias = recursiveQueryContext.RegisterTableAlias(tableName, "child");
            var selectFieldsFirst = BuildSelectFields(dataSet, [], parentQueryContext, true, false);
            // Anchor rows start the depth count at 1.
            selectFieldsFirst.Add("1 AS depth");
            var mainItem = dataSet.Fields.First(v => v.IsMain);
            withRecursiveQueryBuilder.AnchorQuery
                               .WithTableName(tableName, tableAlias)
                               .Select([.. selectFieldsFirst])
                               .Where($"{_dialect.TryQuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(mainItem.Name)}", Application.Specifications.DataSet.FilterOperator.CasInsensLike, "%" + searchText + "%");
            // The final statement returns every CTE row, anchors and ancestors alike, under the
            // alias EndSample.
            withRecursiveQueryBuilder.EndSampleQuery
                               .Select(["*"])
                               .WithTableName("recursive", "EndSample");
            var selectFieldsSecond = BuildSelectFields(dataSet, [], recursiveQueryContext, true, false);
            // Each recursive step adds one to the depth of the row it was joined from.
            selectFieldsSecond.Add(cteName + ".depth + 1");
            var foreignKey = dataSet.Fields.First(v => v.IsForeignKey);
            var primaryKey = dataSet.Fields.First(v => v.IsPrimaryKey);
            // The table's primary key is matched to the CTE row's foreign key, so each step moves
            // upward to the referenced row; the recursion stops when no referenced row is found.
            var joinCondition = $"{childTableAlias}.{_dialect.QuoteIdentifier(primaryKey.Name)} = {cteName}.{_dialect.QuoteIdentifier(foreignKey.BuildField(false))}";
            withRecursiveQueryBuilder.RecursiveQuery.Select([.. selectFieldsSecond])
                               .WithTableName(tableName, childTableAlias)
                               .Join(Enums.DataSet.JoinTypes.Inner, "recursive", cteName, joinCondition);
            var queryAsString = withRecursiveQueryBuilder.Build();
            // The builder's collected parameters are passed alongside the SQL text.
            var result = await _sqlDatabaseService.ExecuteQueryAsync(queryAsString, cToken, withRecursiveQueryBuilder.GetParameters());
            return result;
        }
    }
}
