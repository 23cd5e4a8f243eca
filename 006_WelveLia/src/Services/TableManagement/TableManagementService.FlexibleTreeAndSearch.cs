/*
 * Builds and runs SQL against the org-structure schema for two purposes: flattening the property
 * table together with each dataset's key and main columns, and searching the main field of each
 * main dataset by text. Both methods call SetSchemaName first, because the table names they build
 * depend on _schemaName. Each query is composed with the shared SQL builders. One QueryContext per
 * query hands out the table aliases that the join conditions refer to. The SQL is logged at debug
 * level and then run through _sqlDatabaseService with the parameters the builder collected.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Common;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Enums.DataSet;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Shared.Constants;
using WithQueryBuilder = WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders.WithQueryBuilder;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Conditional;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace WelveLia.Services.TableManagement
{
    public partial class TableManagementService : ITableManagementService
    {
        /// <summary>
        /// Runs a CTE that returns one row per property whose FK GUID is in propertyIds. For each
        /// non-additional dataset it adds a key column and a main column, each wrapped in a CASE on
        /// the CTE's isValidPath flag. For every non-additional dataset it also appends (key alias,
        /// dataset id, main-field alias) to the caller's selectedEntity list, which changes the
        /// caller's list in place. Additional tables read dataSets[0], [1] and sometimes [2], so
        /// there must be that many datasets in display order.
        /// </summary>
        private async Task<Dictionary<string, object>[]> GetFlexibleTreePropertyAsync(
            OrganizationalStructure organizationalStructure, Guid[] propertyIds, string selfReferenceFieldAlias,
            List<(string ColumnName, Guid TableId, string Name)> selectedEntity, CancellationToken cToken)
        {
            // Sets _schemaName, which the quoted property table name below is built from.
            SetSchemaName(DataSetType.OrgStructure);

            var root = organizationalStructure.GetRootDataset();
            var contextForCte = new QueryContext(_dialect);
            var propertyTable = _dialect.QuoteIdentifier(_schemaName) + "." + _dialect.QuoteIdentifier("ProperyTable");
            // Registered in the same context as the dataset tables, so every join condition and
            // CTE column uses this one "pt" alias.
            var propertyTableAlias = contextForCte.RegisterTableAlias(propertyTable, "pt");

            // Display order decides which datasets become dataSets[0], [1] and [2] in the
            // additional-table branches, and the order of the output columns.
            var dataSets = organizationalStructure.DataSets.OrderBy(v => v.DisplayOrder).ToArray();

            // Gets one clause per additional table. The clauses are OR-ed into isValidPath after
            // the loop.
            var conditions = new List<string>();
            var selectQueryWrapper =
                    new SelectQueryBuilder(_dialect, contextForCte)
                        .WithTableName(propertyTable, propertyTableAlias);

            // The CTE is named "cteName", and the outer query reads from that name. The loop below
            // keeps adding joins and columns to selectQueryWrapper after this call.
            var cte = new WithQueryBuilder(_dialect, contextForCte).AddCte("cteName", selectQueryWrapper);
            var fkGuidColumnName = DataSetConstants.PropertyTable.FkGuidColumnName();
            // The FK GUID column comes first in the CTE, so the outer query can select it by its
            // bare quoted name.
            var cteSelectFields = new List<string>()
            {
                $"{_dialect.QuoteIdentifier(propertyTableAlias)}.{_dialect.QuoteIdentifier(fkGuidColumnName)}"
            };

            var caseSelfReference = new CaseBuilder(_dialect, contextForCte);
            // The outer query selects the FK GUID unchanged and wraps every other column in a CASE
            // keyed on isValidPath. The single caseSelfReference builder is reset before each use
            // so that WHEN clauses don't pile up.
            var mainQueryFields = new List<string>()
            {
                _dialect.QuoteIdentifier(fkGuidColumnName),
                $"{caseSelfReference.ResetCase().When("isValidPath", _dialect.QuoteIdentifier(selfReferenceFieldAlias), false).Build()} AS {_dialect.QuoteIdentifier(selfReferenceFieldAlias)}"
            };
            for (var index = 0; index < dataSets.Length; index++)
            {
                var dataSet = dataSets[index];
                var tableNameWithSchema =GetTableNameWithSchema(dataSet.Id);
                var tableAlias = contextForCte.RegisterTableAlias(tableNameWithSchema);
                // There are three branches: main tables are joined by primary key, additional
                // tables with children are matched on two property FKs, and other additional
                // tables on three.
                if (!dataSet.IsAdditionalTable)
                {
                    // First throws InvalidOperationException if the dataset has no primary-key
                    // field or no main field.
                    var keyField = dataSet.Fields.First(f => f.IsPrimaryKey);
                    var mainField = dataSet.Fields.First(f => f.IsMain);
                    var property_fk_column = DataSetConstants.PropertyTable.FkColumnName(dataSet.Id);
                    var fkColumn = $"{_dialect.TryQuoteIdentifier(propertyTableAlias)}.{_dialect.QuoteIdentifier(property_fk_column)}";
                    // Matches the property table's FK column for this dataset to the dataset's
                    // primary key. A LEFT join keeps properties that have no row here.
                    var joinCondition = $"{fkColumn} = {_dialect.TryQuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(keyField.Name)}";

                    selectQueryWrapper.Join(JoinTypes.Left, tableNameWithSchema, tableAlias, joinCondition);
                    
                    // BuildField gives the alias under which the CTE exposes the column. The outer
                    // query selects the same alias, so the two lists must stay in step.
                    var keyColumnAlias = keyField.BuildField();
                    var mainFieldColumn = mainField.BuildField();
                    
                    mainQueryFields.Add(
                        $"{caseSelfReference.ResetCase().When("isValidPath", _dialect.QuoteIdentifier(keyColumnAlias), false).Build()} AS {_dialect.QuoteIdentifier(keyColumnAlias)}");
                    mainQueryFields.Add(
                        $"{caseSelfReference.ResetCase().When("isValidPath", _dialect.QuoteIdentifier(mainFieldColumn), false).Build()} AS {_dialect.QuoteIdentifier(mainFieldColumn)}");

                    cteSelectFields.Add($"{_dialect.TryQuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(keyField.Name)} AS {_dialect.QuoteIdentifier(keyColumnAlias)}");
                    cteSelectFields.Add($"{_dialect.TryQuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(mainField.Name)} AS {_dialect.QuoteIdentifier(mainFieldColumn)}");

                    // Lets the caller map result columns back to a dataset: the key alias, the
                    // dataset id and the alias of its display column.
                    selectedEntity.Add((keyColumnAlias, dataSet.Id, mainFieldColumn));
                    
                    // Only the root dataset joins its own table a second time. Its foreign key is
                    // matched to the primary key of that second copy, so the parent row's main
                    // value comes out as selfReferenceFieldAlias.
                    if (dataSet.Id == root?.Id)
                    {
                        var selfReferenceTableAlias = "selfReferenceTableAlias";
                        // Throws if the root dataset has no foreign-key field.
                        var keyFieldForeign = dataSet.Fields.First(f => f.IsForeignKey);
                        var selfReferencingJoin =
                            $"{_dialect.TryQuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(keyFieldForeign.Name)} = {_dialect.TryQuoteIdentifier(selfReferenceTableAlias)}.{_dialect.QuoteIdentifier(keyField.Name)}";
                        selectQueryWrapper.Join(JoinTypes.Left, tableNameWithSchema, selfReferenceTableAlias, selfReferencingJoin);
                        cteSelectFields.Add($"{_dialect.TryQuoteIdentifier(selfReferenceTableAlias)}.{_dialect.QuoteIdentifier(mainField.Name)} AS {_dialect.QuoteIdentifier(selfReferenceFieldAlias)}");
                    }
                }
                else if (dataSet.ChildRelationships.Count > 0)
                {
                    // The additional table is joined using the first relationship step on its
                    // shortest paths to the first and second datasets. Both child fields must
                    // equal the matching property FK columns.
                    var pathFromDepartment =
                        organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[0].Id);
                    var pathFromPosition =
                        organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[1].Id);

                    var joinCondition =
                        $"{_dialect.QuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(pathFromDepartment[0].Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(propertyTableAlias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[0].Id))} AND " +
                        $"{_dialect.QuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(pathFromPosition[0].Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(propertyTableAlias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[1].Id))}";
                    selectQueryWrapper.Join(JoinTypes.Left, tableNameWithSchema, tableAlias, joinCondition);

                    // True when the property row has FKs for both datasets but the LEFT join found
                    // no row in this additional table. In that case the pair is not linked, and
                    // the row is marked invalid.
                    conditions.Add($"({ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(propertyTableAlias) + '.' + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[0].Id)))} AND" +
                                   $" {ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(propertyTableAlias) + '.' + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[1].Id)))} AND" +
                                   $" {ConditionHelper.CreateIsNullCondition(_dialect, _dialect.TryQuoteIdentifier(tableAlias) + '.' + _dialect.TryQuoteIdentifier(pathFromDepartment[0].Relationship.ChildFields[0].Name))})");
                }
                else
                {
                    // For an additional table without child relationships, the last step of each
                    // path to the first three datasets gives the join fields.
                    var pathFromDepartment = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[0].Id);
                    var pathFromPosition = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[1].Id);
                    var pathFromBusinessRole = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, dataSets[2].Id);

                    var join = $"{_dialect.QuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(pathFromDepartment.Last().Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(propertyTableAlias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[0].Id))} AND " +
                               $"{_dialect.QuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(pathFromPosition.Last().Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(propertyTableAlias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[1].Id))} AND " +
                               $"{_dialect.QuoteIdentifier(tableAlias)}.{_dialect.QuoteIdentifier(pathFromBusinessRole.Last().Relationship.ChildFields[0].Name)} = {_dialect.QuoteIdentifier(propertyTableAlias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[2].Id))}";

                    selectQueryWrapper.Join(JoinTypes.Left, tableNameWithSchema, tableAlias, join);
                    // Same test as in the branch above, extended to three property FKs: all three
                    // must be set and no row of this table may match.
                    conditions.Add($"({ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(propertyTableAlias) + '.' + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[0].Id)))} AND" +
                               $" {ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(propertyTableAlias) + '.' + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[1].Id)))} AND" +
                               $" {ConditionHelper.CreateIsNotNullCondition(_dialect, _dialect.TryQuoteIdentifier(propertyTableAlias) + '.' + _dialect.TryQuoteIdentifier(DataSetConstants.PropertyTable.FkColumnName(dataSets[2].Id)))} AND" +
                               $" {ConditionHelper.CreateIsNullCondition(_dialect, _dialect.TryQuoteIdentifier(tableAlias) + '.' + _dialect.TryQuoteIdentifier(pathFromDepartment.Last().Relationship.ChildFields[0].Name))})");
                }
            }

            // With clauses A and B this becomes CASE WHEN A OR B THEN False ELSE True. The text
            // comes from bool.ToString, so it is "False" and "True". A row is valid only when no
            // additional-table clause holds.
            var isValidPath = new CaseBuilder(_dialect, contextForCte)
                .When(string.Join(" OR ", conditions), false.ToString(), false).WithElse(true.ToString());

            cteSelectFields.Add($"{isValidPath.Build()} AS isValidPath");
            // Keeps only the requested properties by filtering the FK GUID column with IN over
            // propertyIds.
            selectQueryWrapper.WhereMultiplyValues($"{_dialect.QuoteIdentifier(propertyTableAlias)}.{_dialect.QuoteIdentifier(DataSetConstants.PropertyTable.FkGuidColumnName())}", FilterOperator.In, [.. propertyIds.Cast<object>()]);
            // Called last, once the loop and isValidPath have added all their columns.
            selectQueryWrapper.Select(cteSelectFields.ToArray());
            
            // The outer query reads from the CTE by name, so the CASE wrappers can refer to the
            // isValidPath column.
            var mainQuery = cte.MainQuery.Select([.. mainQueryFields]).WithTableName("cteName");

            var query = cte.Build();
            
            _logger.LogDebug("Constructed SQL Query: {SqlQuery}", query);
            // Parameters are read from the CTE builder after Build, so they include the IN values
            // added to the inner select.
            var cteParameters = cte.GetParameters();
            var result = await _sqlDatabaseService.ExecuteQueryAsync(query, cToken, cteParameters);

            return result.ToArray();
        }

        /// <summary>
        /// Returns one SearchDataDto per main dataset, excluding additional and
        /// business-role-related tables, with the rows whose main field contains searchText. Null
        /// or empty text returns an empty result without querying. A structure without a root
        /// dataset throws NotFoundException.
        /// </summary>
        public async Task<IEnumerable<SearchDataDto>> SearchDataInOrgStructDataSetAsync(
            OrganizationalStructure organizationalStructure,
            string searchText, CancellationToken cToken)
        {
            SetSchemaName(DataSetType.OrgStructure);
            if (string.IsNullOrEmpty(searchText))
            {
                return [];
            }

            var searchData = new List<SearchDataDto>();
            // Get only main tables (excluding additional tables) ordered by display order
            var dataSets = organizationalStructure.DataSets
                .Where(v => !v.IsAdditionalTable && !v.IsBusinessRoleRelatedTable)
                .OrderBy(v => v.DisplayOrder)
                .ToArray();


            // The root is the target of every join path, so searching cannot go on without it.
            var root = organizationalStructure.GetRootDataset();
            if (root is null)
            {
                throw new NotFoundException(_localizer["OrgStructureNotFound"]);
            }

            foreach (var dataSet in dataSets)
            {
                // Check if this dataset has a self-referencing (recursive) relationship
                var isRecursiveDataSet = dataSet.ParentRelationships
                    .FirstOrDefault(v => v.ParentDataSetId == dataSet.Id)
                    is not null &&
                    dataSet.ChildRelationships
                    .FirstOrDefault(v => v.ChildDataSetId == dataSet.Id) is not null;



                // A dataset D counts as recursive only when it has a relationship D→D in both its
                // ParentRelationships and its ChildRelationships. Such datasets skip the join
                // building and go through the bottom-up recursive search.
                if (isRecursiveDataSet)
                {
                    // Use recursive query for self-referencing tables
                    var recursiveResults = await BuildRecursiveSearchQueryFromBottom(
                        dataSet, searchText, cToken);


                    // The dataset itself is passed as its only join dataset, because the recursive
                    // query joins nothing else.
                    searchData.Add(new SearchDataDto(recursiveResults, [dataSet], dataSet));
                    continue;
                }
                // The joins follow the shortest relationship path from this dataset up to the
                // root.
                var pathToDataset =
                    organizationalStructure
                    .FindShortestPathWithDetails(dataSet.Id, root.Id);


                var tableNameWithSchema = GetTableNameWithSchema(dataSet.Id);
                var joins = new List<JoinSpecification>();

                // Build joins
                foreach (var step in pathToDataset)
                {
                    // An Outgoing step joins the relationship's child dataset, any other direction
                    // joins its parent. The join fields pair the parent fields with the child
                    // fields.
                    joins.Add(new JoinSpecification
                    {
                        JoinDataSetId = step.Direction == Direction.Outgoing
                            ? step.Relationship.ChildDataSetId
                            : step.Relationship.ParentDataSetId,
                        JoinType = JoinTypes.Left,
                        Fields = DataSetFieldExtensions.BuildJoinFields(step.Relationship.ParentFields, step.Relationship.ChildFields)
                    });
                }

                // A null result means this is the last hierarchical level. Only then, and only for
                // the FlexiblePattern template, is one more join added.
                var nextDataSet = organizationalStructure.GetNextHierarchicalDataSet(dataSet);
                if (nextDataSet is null)
                {
                    if (organizationalStructure.OrgStructureTemplate ==
                        OrgStructureTemplate.FlexiblePattern
                        )
                    {
                        // For the last level, also join the nearest non-additional dataset on the path to the previous level
                        var previousDataSet = organizationalStructure.GetPreviousHierarchicalDataSet(dataSet);
                        var pathToDataset2 =
                            organizationalStructure
                            .FindShortestPathWithDetails(dataSet.Id,
                            previousDataSet.Id);
                        // Takes the first step toward the previous level that lands on a
                        // non-additional dataset. First throws if every step lands on an
                        // additional table.
                        var previousDataSet2 = pathToDataset2.First(v =>
                        {
                            DataSet dataset = v.Direction == Direction.Outgoing
                                ? v.Relationship.ChildDataSet
                                : v.Relationship.ParentDataSet;
                            return !dataset.IsAdditionalTable;
                        });
                        joins.Add(new JoinSpecification
                        {
                            JoinDataSetId = previousDataSet2.Direction == Direction.Outgoing
                                ? previousDataSet2.Relationship.ChildDataSetId
                                : previousDataSet2.Relationship.ParentDataSetId,
                            JoinType = JoinTypes.Left,
                            Fields = DataSetFieldExtensions.BuildJoinFields(previousDataSet2.Relationship.ParentFields, previousDataSet2.Relationship.ChildFields)
                        });
                    }
                }

                // Resolved in the same order as joins. BuildSelectFields and the returned
                // SearchDataDto both receive this list.
                var joinDataSets = joins
                    .Select(v => organizationalStructure.DataSets.First(d => d.Id == v.JoinDataSetId))
                    .ToList();


                // Each dataset gets a new context, so aliases from an earlier dataset's query do
                // not carry into this one.
                var mainContext = new QueryContext(_dialect);
                var mainTableAlias = _dialect
                    .QuoteIdentifier(mainContext.RegisterTableAlias(tableNameWithSchema));


                var fields = BuildSelectFields(dataSet, joinDataSets, mainContext);

                var selectQueryBuilder = new SelectQueryBuilder(_dialect)
                    .WithTableName(tableNameWithSchema, mainTableAlias).Select([.. fields]);

                if (joins.Count != 0)
                {
                    foreach (var join in joins)
                    {

                        // Aliases in the ON clause come from registering each field's table name
                        // again in mainContext. They must match the aliases that the main table
                        // and the join target were given.
                        var joinFields = join.Fields.Select(f =>
                            $"{_dialect.QuoteIdentifier(mainContext.RegisterTableAlias(GetTableNameWithSchema(f.BaseFieldName.DataSet.Id)))}.{_dialect.QuoteIdentifier(f.BaseFieldName.Name)} = {_dialect.QuoteIdentifier(mainContext.RegisterTableAlias(GetTableNameWithSchema(f.JoinFieldName.DataSet.Id)))}.{_dialect.QuoteIdentifier(f.JoinFieldName.Name)}"
                        );

                        var dataSetJoin = organizationalStructure.DataSets.First(v => v.Id == join.JoinDataSetId);
                        var joinTableName = GetTableNameWithSchema(dataSetJoin.Id);
                        var joinTableAlias = mainContext.RegisterTableAlias(joinTableName);
                        selectQueryBuilder.Join(join.JoinType, joinTableName, joinTableAlias, string.Join(" AND ", joinFields));

                    }
                }

                var field = dataSet.Fields.First(v => v.IsMain);
                var searchableFields = mainTableAlias + "." + _dialect.QuoteIdentifier(field.Name);
                // A contains match with %text% on the main field of the searched dataset only.
                // Joined tables are not searched.
                selectQueryBuilder.Where(searchableFields, FilterOperator.Like, $"%{searchText}%");

                var query = selectQueryBuilder.Build();

                _logger.LogDebug("Constructed SQL Query: {SqlQuery}", query);

                var parameters = selectQueryBuilder.GetParameters();
                var results = await _sqlDatabaseService.ExecuteQueryAsync(query, cToken, parameters);

                // Results are collected per dataset, and an empty result still adds an entry.
                searchData.Add(new SearchDataDto(results, joinDataSets, dataSet));

            }

            // Holds one entry per processed dataset, in display order.
            return searchData;
        }
    }
}
