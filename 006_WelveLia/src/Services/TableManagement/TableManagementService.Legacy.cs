/*
 * Holds three private helpers of the table management service that build parameterized SQL through
 * the dialect, QueryContext and SelectQueryBuilder, run it with the SQL database service and read
 * the rows back as column-name dictionaries. One checks which foreign-key combinations exist in a
 * many-to-many table and returns them as NUL-joined string keys. Another drops selection groups
 * whose consecutive entries are not linked parent to child by each level's stored foreign key. The
 * third builds a CTE over the property table that left-joins every org-structure level, flags each
 * row's path as valid or not, and reports the built column aliases through a caller-supplied list.
 * Each query gets its own QueryContext, which holds its aliases and parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Enums.DataSet;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Conditional;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Helpers;
using WelveLia.Shared.Constants;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Returns the combos that exist as rows of the M2M table. Each combo gives one value per FK
    /// column in DisplayOrder order. Every combo must be as long as the first one, which may be at
    /// most three. A found row becomes its values joined by '\0': combo ["5","9"] matches a row
    /// with FK1=5 and FK2=9 and yields "5\09", so callers test a combo by joining it the same way.
    /// </summary>
    private async Task<HashSet<string>> QueryValidFlexibleCombosAsync(
        DataSet additionalDataSet,
        string[][] combos,
        CancellationToken ct)
    {
        var result = new HashSet<string>();

        // A null table or an empty combo array gives an empty set without touching the database.
        if (additionalDataSet == null || combos.Length == 0)
            return result;

        // FK fields are at DisplayOrder 1, 2, 3
        var fkFieldOrders = new[] { 1, 2, 3 };
        // The field count comes from the first combo. Position i maps to the composite-key field
        // with DisplayOrder i+1, and a missing field stops the call with a validation error.
        var fkFieldNames = new string[combos[0].Length];
        for (int i = 0; i < fkFieldNames.Length; i++)
        {
            var fieldOrder = fkFieldOrders[i];
            var fkField = additionalDataSet.Fields.FirstOrDefault(f => f.IsPartOfCompositePrimaryKey && f.DisplayOrder == fieldOrder)
                          ?? throw new BusinessValidationException(
                              $"M2M-таблица {additionalDataSet.Id} не содержит FK-поле с DisplayOrder={fieldOrder}");
            fkFieldNames[i] = fkField.Name;
        }

        var tableName = GetTableNameWithSchema(additionalDataSet.Id);
        // A fresh context per query keeps alias and parameter numbering local to this statement.
        var ctx = new QueryContext(_dialect, null);
        var alias = ctx.RegisterTableAlias(tableName, "m2m");

        var fkCols = fkFieldNames.Select(fn =>
            _dialect.TryQuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(fn)).ToArray();

        // Each combo becomes an AND of per-column equalities and the combos are OR-ed, so two
        // combos over two columns add four parameters: (c1=p AND c2=p) OR (c1=p AND c2=p). Columns
        // are cast to text because combo values arrive as strings.
        var conditions = combos.Select(combo =>
        {
            var parts = fkCols.Select((col, i) =>
            {
                var paramIdx = ctx.AddParameter(combo[i]);
                return $"({col})::text = {_dialect.FormatParameterName(paramIdx)}";
            });
            return "(" + string.Join(" AND ", parts) + ")";
        });

        // Columns are aliased back to the bare field names so the loop below can read them by
        // fkFieldNames.
        var selectBuilder = new SelectQueryBuilder(_dialect, ctx)
            .WithTableName(tableName, alias)
            .Select(fkCols.Select((col, i) => $"{col} AS {_dialect.QuoteIdentifier(fkFieldNames[i])}").ToArray())
            .WhereSimpleConditions(string.Join(" OR ", conditions));

        var sql = selectBuilder.Build();
        var parameters = selectBuilder.GetParameters();
        var rows = await _sqlDatabaseService.ExecuteQueryAsync(
            sql, ct, parameters);

        foreach (var row in rows)
        {
            var vals = fkFieldNames.Select(fn =>
            {
                row.TryGetValue(fn, out var v);
                return v?.ToString();
            }).ToArray();
            // A row with any missing or null FK value is skipped, so no partial key is produced.
            if (vals.All(v => v != null))
                result.Add(string.Join('\0', vals));
        }

        return result;
    }

    /// <summary>
    /// Keeps only the groups whose entries form a real parent-to-child chain. In a group, entry i
    /// (i ≥ 1) names a dataset and a PK value, and that row's FK must equal the value of entry i-1.
    /// The result has the same keys as the input, and surviving groups keep their order.
    /// </summary>
    private async Task<Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>>> FilterSimpleSelectionsAsync(
        OrganizationalStructure orgStructure,
        Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>> propertySelections,
        CancellationToken ct)
    {
        var mainDataSets = orgStructure.DataSets
            .Where(d => !d.IsAdditionalTable)
            .OrderBy(d => d.DisplayOrder)
            .ToArray();

        // With one main level or none there is no parent link to check, so the input dictionary
        // itself is returned.
        if (mainDataSets.Length <= 1)
            return propertySelections;

        // Gathers, per dataset, every PK value that some group needs checked. Index 0 is skipped
        // because the first entry has no parent within the group.
        var requiredPkPerDs = new Dictionary<Guid, HashSet<string>>();
        foreach (var (dsId, groups) in propertySelections)
        {
            foreach (var group in groups)
            {
                for (int i = 1; i < group.Count; i++)
                {
                    var pkDsId = group[i].Key;
                    if (!requiredPkPerDs.TryGetValue(pkDsId, out var set))
                    {
                        set = [];
                        requiredPkPerDs[pkDsId] = set;
                    }
                    set.Add(group[i].Value);
                }
            }
        }

        var fkLookup = new Dictionary<Guid, Dictionary<string, string>>();
        foreach (var (dsId, requiredPks) in requiredPkPerDs)
        {
            if (requiredPks.Count == 0)
                continue;

            // Only main datasets are looked up. A dataset that is not one, or lacks a PK or FK
            // field, gets no lookup entry, and every group that references it then fails the
            // filter.
            var dataset = mainDataSets.FirstOrDefault(d => d.Id == dsId);
            if (dataset == null)
                continue;

            var pkField = dataset.Fields.FirstOrDefault(f => f.IsPrimaryKey);
            var fkField = dataset.Fields.FirstOrDefault(f => f.IsForeignKey);
            if (pkField == null || fkField == null)
                continue;

            var tableName = GetTableNameWithSchema(dsId);
            var ctx = new QueryContext(_dialect, null);
            var alias = ctx.RegisterTableAlias(tableName, "ds");

            var pkCol = _dialect.TryQuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(pkField.Name);
            var fkCol = _dialect.TryQuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(fkField.Name);

            // All needed PKs of a dataset go into one IN list, one parameter each, so each dataset
            // costs a single round trip.
            var pkParamIdxs = requiredPks.Select(pk => ctx.AddParameter(pk)).ToArray();
            var pkParams = string.Join(", ", pkParamIdxs.Select(_dialect.FormatParameterName));
            var filterCondition = $"({pkCol})::text IN ({pkParams})";

            var selectBuilder = new SelectQueryBuilder(_dialect, ctx)
                .WithTableName(tableName, alias)
                .Select([$"{pkCol} AS {_dialect.QuoteIdentifier(pkField.Name)}", $"{fkCol} AS {_dialect.QuoteIdentifier(fkField.Name)}"])
                .WhereSimpleConditions(filterCondition);

            var rows = await _sqlDatabaseService.ExecuteQueryAsync(
                selectBuilder.Build(), ct, selectBuilder.GetParameters());

            // PK and FK are both compared as strings. If a PK comes back twice, the last row wins.
            var map = new Dictionary<string, string>();
            foreach (var row in rows)
            {
                var pkVal = row.TryGetValue(pkField.Name, out var pkObj) ? pkObj?.ToString() : null;
                var fkVal = row.TryGetValue(fkField.Name, out var fkObj) ? fkObj?.ToString() : null;
                if (pkVal != null && fkVal != null)
                    map[pkVal] = fkVal;
            }

            fkLookup[dsId] = map;
        }

        var filtered = new Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>>();
        foreach (var (dsId, groups) in propertySelections)
        {
            // Example: group [(A,"10"),(B,"7")] survives only if B's row with PK 7 has FK "10".
            // Groups with zero or one entry have nothing to check and are kept.
            filtered[dsId] = groups
                .Where(group =>
                {
                    for (int i = 1; i < group.Count; i++)
                    {
                        if (!fkLookup.TryGetValue(group[i].Key, out var map))
                            return false;
                        if (!map.TryGetValue(group[i].Value, out var fk))
                            return false;
                        if (fk != group[i - 1].Value)
                            return false;
                    }
                    return true;
                })
                .ToList();
        }

        return filtered;
    }


    /// <summary>
    /// Runs a WITH query whose CTE reads the property rows for propertyIds and joins each level.
    /// The outer query exposes every column through a CASE on isValidPath. As a side effect, one
    /// (PK alias, dataset id, display alias) tuple is appended to selectedEntity per level, in
    /// DisplayOrder, so the caller can read the returned rows.
    /// </summary>
    private async Task<Dictionary<string, object>[]> GetSimpleTreePropertyLegacyAsync(OrganizationalStructure organizationalStructure, int[] propertyIds, string selfReferenceFieldAlias, List<(string FieldAlias, Guid DatasetId, string DisplayNameFieldAlias)> selectedEntity, CancellationToken cToken)
    {
        // This must run first, because it sets _schemaName, from which the property table name
        // below is built.
        SetSchemaName(DataSetType.OrgStructure);

        var rootDataSet = organizationalStructure.GetRootDataset();

        var ctx = new QueryContext(_dialect);
        var propertyTable = _dialect.QuoteIdentifier(_schemaName) + "." + _dialect.QuoteIdentifier("ProperyTable");
        var proppertyTableAlias = ctx.RegisterTableAlias(propertyTable, "pt");

        // The else branch below reads dataSets[i - 1], so the first dataset in this order is
        // expected to be the root.
        var dataSets = organizationalStructure.DataSets.Where(v =>
                !v.IsAdditionalTable && !v.IsBusinessRoleRelatedTable)
            .OrderBy(v => v.DisplayOrder)
            .ToArray();

        var joinOuterConditions = new List<string>();
        var qb = new SelectQueryBuilder(_dialect, ctx).WithTableName(propertyTable, proppertyTableAlias);
        // qb becomes the CTE body now and is filled in later: joins, the select list and the
        // filter are all added to this same instance below.
        var withBuilder = new WithQueryBuilder(_dialect, ctx).AddCte("cteName", qb);

        var fkColumnName = DataSetConstants.PropertyTable.FkColumnName();

        // queriedFields is the CTE's select list and outerFields the outer one. Both start with
        // the property-table key, and the outer list also carries the root's parent display column
        // under selfReferenceFieldAlias.
        var queriedFields = new List<string>() { _dialect.QuoteIdentifier(proppertyTableAlias) + "." + _dialect.QuoteIdentifier(fkColumnName)};
        var caseBuilder = new CaseBuilder(_dialect, ctx);
        var outerFields = new List<string>() { _dialect.QuoteIdentifier(fkColumnName) ?? "", caseBuilder.ResetCase().When("isValidPath", _dialect.QuoteIdentifier(selfReferenceFieldAlias), false).Build() + " AS " + _dialect.QuoteIdentifier(selfReferenceFieldAlias) };

        for (int i = 0; i < dataSets.Length; i++)
        {
            var currentDs = dataSets[i];
            var pkField = currentDs.Fields.First(f => f.IsPrimaryKey);
            var displayField = currentDs.Fields.First(f => f.IsMain);
            var tableName = GetTableNameWithSchema(currentDs.Id);

            // Each level gets its own alias and is joined on the property-table column reserved
            // for its dataset id. The left join keeps property rows that do not reference the
            // level.
            var alias = ctx.RegisterTableAlias(tableName);
            var prevFkCol = DataSetConstants.PropertyTable.FkColumnName(currentDs.Id);
            var joinCondition = $"{_dialect.TryQuoteIdentifier(proppertyTableAlias)}.{_dialect.QuoteIdentifier(prevFkCol)} = {_dialect.TryQuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(pkField.Name)}";

            qb.Join(JoinTypes.Left, tableName, alias, joinCondition);

            // BuildField gives the names under which the level's PK and display columns leave the
            // CTE, and the outer query picks them up by those same names.
            var displayFieldBuilded = displayField.BuildField();
            var pkFieldBuilded = pkField.BuildField();

            outerFields.Add(caseBuilder.ResetCase().When("isValidPath",_dialect.QuoteIdentifier(pkFieldBuilded), false).Build() + " AS " + _dialect.QuoteIdentifier(pkFieldBuilded));
            outerFields.Add(caseBuilder.ResetCase().When("isValidPath",_dialect.QuoteIdentifier(displayFieldBuilded), false).Build() + " AS " + _dialect.QuoteIdentifier(displayFieldBuilded));

            queriedFields.Add($"{_dialect.TryQuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(pkField.Name)} AS {_dialect.QuoteIdentifier(pkFieldBuilded)}");
            queriedFields.Add($"{_dialect.TryQuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(displayField.Name)} AS {_dialect.QuoteIdentifier(displayFieldBuilded)}");

            selectedEntity.Add((pkFieldBuilded, currentDs.Id, displayFieldBuilded));

            // The root level joins its own table a second time through its FK to fetch the parent
            // row's display value.
            if (currentDs.Id == rootDataSet?.Id)
            {
                var selfReferenceTableAlias = "selfReferenceTableAlias";
                var foreignKey = currentDs.Fields.First(f => f.IsForeignKey);
                var selfJoinCondition = $"{_dialect.TryQuoteIdentifier(alias)}.{_dialect.QuoteIdentifier(foreignKey.Name)} = {_dialect.TryQuoteIdentifier(selfReferenceTableAlias)}.{_dialect.QuoteIdentifier(pkField.Name)}";
                qb.Join(JoinTypes.Left, tableName, selfReferenceTableAlias, selfJoinCondition);
                queriedFields.Add($"{_dialect.TryQuoteIdentifier(selfReferenceTableAlias)}.{_dialect.QuoteIdentifier(displayField.Name)} AS {_dialect.QuoteIdentifier(selfReferenceFieldAlias)}");
            }
            else
            {
                // Check previous dataset
                var previousDs = dataSets[i - 1];
                // This is the property-table column that holds the chosen row of the level above.
                var previousFkCol = DataSetConstants.PropertyTable.FkColumnName(previousDs.Id);
                var previousFkColQualified = _dialect.TryQuoteIdentifier(proppertyTableAlias) + "." + _dialect.QuoteIdentifier(previousFkCol);
                var previousFkField = currentDs.Fields.First(v => v.IsForeignKey);

                // For each non-root level, the condition holds when the property row references
                // this level and the level's own FK does not equal the property table's column for
                // the previous level.
                joinOuterConditions.Add($"({ConditionHelper.CreateIsNotNullCondition(_dialect, $"{_dialect.TryQuoteIdentifier(proppertyTableAlias)}.{_dialect.QuoteIdentifier(prevFkCol)}")} AND NOT ({ConditionHelper.CreateCondition(_dialect, _dialect.TryQuoteIdentifier(alias) + "." + _dialect.QuoteIdentifier(previousFkField.Name), FilterOperator.Equals, previousFkColQualified)}))");
            }
        }

        // A row is flagged False when any non-root level breaks the chain, and True otherwise.
        var validationCaseBuilder = new CaseBuilder(_dialect, ctx)
            .When(string.Join(" OR ", joinOuterConditions), bool.FalseString, false)
            .WithElse(bool.TrueString);

        queriedFields.Add(validationCaseBuilder.Build() + " AS " + "isValidPath");

        // This limits the CTE to the requested property rows by their key column.
        qb.WhereMultiplyValues(_dialect.QuoteIdentifier(proppertyTableAlias) + "." + _dialect.QuoteIdentifier(fkColumnName), FilterOperator.In, propertyIds.Cast<object>().ToArray());
        qb.Select(queriedFields.ToArray());
        withBuilder.MainQuery.Select(outerFields.ToArray()).WithTableName("cteName");

        var sql = withBuilder.Build();
        _logger.LogDebug("Constructed SQL Query: {SqlQuery}", sql);
        var parameters = withBuilder.GetParameters();
        var fk = await _sqlDatabaseService.ExecuteQueryAsync(sql, cToken, parameters);

        return fk.ToArray();
    }
}
