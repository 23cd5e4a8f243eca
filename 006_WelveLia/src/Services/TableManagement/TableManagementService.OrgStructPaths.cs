/*
 * Refreshes the display names of organizational-structure selections and checks whether selected
 * paths still exist. Each selection group is a list of (DataSet id, primary key text) pairs.
 * FilterValidSelectionsAsync first drops the groups whose rows are gone, choosing a filter by the
 * structure's template. RefreshOrgStructNamesAsync then collects the surviving keys for each
 * DataSet, runs one parameterized SELECT per DataSet for the primary key and main field values,
 * and turns each group into a TreePropertyDto. ValidateOrgStructPathsAsync reuses the same filter
 * by wrapping each path as its own selection, and both public methods call SetSchemaName before
 * any query runs.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    /// <summary>
    /// Returns one TreePropertyDto list per org structure id. If at least one key survives
    /// filtering, every id left after filtering gets an entry, even one whose groups were all
    /// dropped. If no key survives anywhere, the result is an empty dictionary.
    /// </summary>
    public async Task<Dictionary<Guid, List<TreePropertyDto>>> RefreshOrgStructNamesAsync(
        OrganizationalStructure orgStructure,
        Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>> propertySelections,
        CancellationToken ct)
    {
        // The underlying SQL builder must target the structuralization DB, not the default log DB.
        SetSchemaName(DataSetType.OrgStructure);

        // Drop selected groups that reference rows missing from their DataSets.
        var validatedSelections = await FilterValidSelectionsAsync(orgStructure, propertySelections, ct);

        // Collect all unique PK per DataSet across the filtered selections
        var dataSetPks = new Dictionary<Guid, HashSet<string>>();

        foreach (var (_, propertyGroups) in validatedSelections)
        {
            foreach (var group in propertyGroups)
            {
                foreach (var (dataSetId, pk) in group)
                {
                    // The HashSet removes repeated keys, so a key shared by several groups is sent
                    // to the database once.
                    if (!dataSetPks.TryGetValue(dataSetId, out var pks))
                        dataSetPks[dataSetId] = pks = [];
                    pks.Add(pk);
                }
            }
        }

        if (dataSetPks.Count == 0)
            return [];

        // Query PK + main field values per DataSet
        // Two-level dictionary: namesByDataSet[dataSetId][pkValue] = mainFieldValue
        var namesByDataSet = new Dictionary<Guid, Dictionary<string, string?>>();

        foreach (var (dataSetId, pks) in dataSetPks)
        {
            var dataSet = orgStructure.DataSets.FirstOrDefault(d => d.Id == dataSetId);
            // A DataSet that is not in the structure, or that lacks a primary key or main field,
            // gets no name map, so groups ending in it are dropped later.
            if (dataSet is null) continue;

            var pkField = dataSet.Fields.FirstOrDefault(f => f.IsPrimaryKey);
            var mainField = dataSet.Fields.FirstOrDefault(f => f.IsMain);
            if (pkField is null || mainField is null) continue;

            var tableName = GetTableNameWithSchema(dataSetId);

            var context = new QueryContext(_dialect);
            var queryAlias = context.RegisterTableAlias(tableName, "ds");
            var quotedAlias = _dialect.TryQuoteIdentifier(queryAlias);
            var pkColumn = $"{quotedAlias}.{_dialect.QuoteIdentifier(pkField.Name)}";
            var mainColumn = $"{quotedAlias}.{_dialect.QuoteIdentifier(mainField.Name)}";

            // PK values are passed as parameters and compared against the PK column cast to text.
            var parameterIndexes = pks.Select(pk => context.AddParameter(pk)).ToArray();
            // Each distinct key becomes one parameter, so three keys give three placeholders
            // inside the IN list.
            var parameterPlaceholders = string.Join(", ", parameterIndexes.Select(_dialect.FormatParameterName));
            var whereClause =
                $"({pkColumn})::text IN ({parameterPlaceholders})";

            // Both columns are aliased back to their field names so the row dictionaries can be
            // read by field name.
            var queryBuilder = new SelectQueryBuilder(_dialect, context)
                .WithTableName(tableName, queryAlias)
                .Select($"{pkColumn} AS {_dialect.QuoteIdentifier(pkField.Name)}",
                    $"{mainColumn} AS {_dialect.QuoteIdentifier(mainField.Name)}")
                .WhereSimpleConditions(whereClause);

            var sql = queryBuilder.Build();
            var parameters = queryBuilder.GetParameters();

            var rows = await _sqlDatabaseService.ExecuteQueryAsync(sql, ct, parameters);

            var pkToName = new Dictionary<string, string?>();
            foreach (var row in rows)
            {
                var pkValue = row.TryGetValue(pkField.Name, out var pkObj) ? pkObj?.ToString() : null;
                var nameValue = row.TryGetValue(mainField.Name, out var nameObj) ? nameObj?.ToString() : null;
                // Rows with a null key are ignored. A null main value is stored as null and
                // becomes an empty string when names are assembled.
                if (pkValue is not null)
                    pkToName[pkValue] = nameValue;
            }

            namesByDataSet[dataSetId] = pkToName;
        }

        // Build per-group results from the filtered selections.
        var result = new Dictionary<Guid, List<TreePropertyDto>>();

        foreach (var (orgStructId, groups) in validatedSelections)
        {
            var treePropertyList = new List<TreePropertyDto>();

            foreach (var group in groups)
            {
                if (group.Count == 0)
                    continue;

                // Only the last entry decides whether the group is kept. Earlier entries whose
                // rows are missing are silently left out instead of removing the whole group.
                var lastEntry = group[^1];
                if (!IsRowPresent(namesByDataSet, lastEntry))
                    continue;

                var treeProperty = new TreePropertyDto();
                var names = new List<string>();

                foreach (var (dataSetId, pk) in group)
                {
                    // An entry that is skipped is left out of both SelectedEntity and names, so
                    // the two lists stay aligned entry for entry.
                    if (!namesByDataSet.TryGetValue(dataSetId, out var pkToName))
                        continue;
                    if (!pkToName.TryGetValue(pk, out var name))
                        continue;

                    treeProperty.SelectedEntity.Add(new KeyValuePair<Guid, string>(dataSetId, pk));
                    names.Add(name ?? string.Empty);
                }

                // The last found name is the main name and the earlier ones become
                // AdditionalNames. For example, names A, B, C give Name C and AdditionalNames A,
                // B. Because the last entry was checked above, at least one name is always present
                // here.
                if (names.Count == 1)
                    treeProperty.Name = names[0];
                else if (names.Count > 1)
                {
                    treeProperty.Name = names[^1];
                    for (var i = 0; i < names.Count - 1; i++)
                        treeProperty.AdditionalNames.Add(names[i]);
                }

                treePropertyList.Add(treeProperty);
            }

            result[orgStructId] = treePropertyList;
        }

        return result;
    }

    private static bool IsRowPresent(
        Dictionary<Guid, Dictionary<string, string?>> namesByDataSet,
        KeyValuePair<Guid, string> entry)
    {
        // A group counts as present only if its DataSet was queried and the key came back as a
        // row.
        return namesByDataSet.TryGetValue(entry.Key, out var pkToName) &&
               pkToName.ContainsKey(entry.Value);
    }

    /// <summary>
    /// Filters <paramref name="propertySelections"/> down to the groups whose referenced rows
    /// still exist. Flexible templates check the effective department/position pairs and
    /// position assignments; custom templates use the generic check.
    /// </summary>
    private async Task<Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>>> FilterValidSelectionsAsync(
        OrganizationalStructure orgStructure,
        Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>> propertySelections,
        CancellationToken ct)
    {
        return orgStructure.OrgStructureTemplate != OrgStructureTemplate.FlexiblePattern
            ? await FilterFlexibleSelectionsAsync(orgStructure, propertySelections, ct)
            : await FilterSimpleSelectionsAsync(orgStructure, propertySelections, ct);
    }

    /// <summary>
    /// Re-validates path candidates against the current DataSet contents.
    /// Returns the indexes of still-existing paths.
    /// </summary>
    public async Task<HashSet<int>> ValidateOrgStructPathsAsync(
        OrganizationalStructure orgStructure,
        IReadOnlyList<List<KeyValuePair<Guid, string>>> paths,
        CancellationToken ct)
    {
        if (paths.Count == 0)
            return [];

        // The underlying SQL builder must target the structuralization DB, not the default log DB.
        SetSchemaName(DataSetType.OrgStructure);

        // Each path gets a fresh Guid key and becomes a one-group selection, so the filter's
        // result can be mapped back to path indexes.
        var keyByIndex = paths.Select((_, i) => (Index: i, Key: Guid.NewGuid())).ToList();
        var selections = keyByIndex.ToDictionary(x => x.Key, x => new List<List<KeyValuePair<Guid, string>>> { paths[x.Index] });
        var validated = await FilterValidSelectionsAsync(orgStructure, selections, ct);

        // A path is valid when its single group survived filtering. For example, if path 1 of
        // paths 0, 1 and 2 is removed, the result is {0, 2}.
        return keyByIndex
            .Where(x => validated.TryGetValue(x.Key, out var groups) && groups.Count > 0)
            .Select(x => x.Index)
            .ToHashSet();
    }

    private async Task<Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>>> FilterFlexibleSelectionsAsync(
        OrganizationalStructure orgStructure,
        Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>> propertySelections,
        CancellationToken ct)
    {
        // The two DataSets are chosen by DisplayOrder values 4 and 5, and a null DisplayOrder
        // counts as 0. If none matches, null is passed to the query helper.
        var allDataSets = orgStructure.DataSets.OrderBy(d => d.DisplayOrder).ToArray();
        var departmentAndPositionDataSet = allDataSets.FirstOrDefault(d => (d.DisplayOrder ?? 0) == 4);
        var positionAssignmentDataSet = allDataSets.FirstOrDefault(d => (d.DisplayOrder ?? 0) == 5);

        // Collect distinct effective leaf combinations to check (last-written value per DataSetId).
        var departmentAndPositionPks = new HashSet<(string Dept, string Pos)>();
        var positionAssignmentPks = new HashSet<(string Dept, string Pos, string Identifier)>();

        // Groups are reduced to their effective entries first, so a value overwritten later in the
        // same group is not checked.
        foreach (var (_, propertyGroups) in propertySelections)
        {
            foreach (var group in propertyGroups)
            {
                var effectiveEntries = GetEffectiveFlexibleEntries(group);
                // Two effective entries are checked as a pair against the first DataSet and three
                // as a triple against the second. Groups of any other length are not collected.
                if (effectiveEntries.Count == 2)
                    departmentAndPositionPks.Add((effectiveEntries[0].Value, effectiveEntries[1].Value));
                else if (effectiveEntries.Count == 3)
                    positionAssignmentPks.Add((effectiveEntries[0].Value, effectiveEntries[1].Value, effectiveEntries[2].Value));
            }
        }

        // Batch query existing combinations
        var validDepartmentsAndPositions = await QueryValidFlexibleCombosAsync(
            departmentAndPositionDataSet, departmentAndPositionPks.Select(c => new[] { c.Dept, c.Pos }).ToArray(), ct);

        // The triple query runs only when there are triples and the structure has more than two
        // DataSets. Otherwise the set stays empty, so every three-entry group is removed.
        HashSet<string> validPositionAssignment;
        if (positionAssignmentPks.Count > 0 && allDataSets.Length > 2)
        {
            validPositionAssignment = await QueryValidFlexibleCombosAsync(
                positionAssignmentDataSet, positionAssignmentPks.Select(c => new[] { c.Dept, c.Pos, c.Identifier }).ToArray(), ct);
        }
        else
        {
            validPositionAssignment = [];
        }

        // Filter: remove selected groups whose leaf combination doesn't exist
        var result = new Dictionary<Guid, List<List<KeyValuePair<Guid, string>>>>();
        foreach (var (orgStructId, propertyGroups) in propertySelections)
        {
            result[orgStructId] = propertyGroups.Where(group =>
            {
                var effectiveEntries = GetEffectiveFlexibleEntries(group);

                // Membership is tested with values joined by a '\0' character, so the sets
                // returned by the query helper must hold keys in that same joined form. Groups
                // with neither two nor three effective entries always pass.
                return effectiveEntries.Count switch
                {
                    2 => validDepartmentsAndPositions.Contains(string.Join('\0',
                        effectiveEntries[0].Value, effectiveEntries[1].Value)),
                    3 => validPositionAssignment.Contains(string.Join('\0',
                        effectiveEntries[0].Value, effectiveEntries[1].Value, effectiveEntries[2].Value)),
                    _ => true
                };
            }).ToList();
        }

        return result;
    }

    /// <summary>
    /// Last entry per DataSetId in the order each DataSetId was first written.
    /// </summary>
    private static List<KeyValuePair<Guid, string>> GetEffectiveFlexibleEntries(
        List<KeyValuePair<Guid, string>> group)
    {
        // Example: entries (A,"1"), (B,"2"), (A,"3") give (A,"3"), (B,"2"). A keeps its first
        // position but takes its last value.
        var lastValuePerId = new Dictionary<Guid, string>();
        var orderedIds = new List<Guid>();
        foreach (var entry in group)
        {
            // The id order is recorded only on first sight, while the value is overwritten on
            // every occurrence.
            if (!lastValuePerId.ContainsKey(entry.Key))
                orderedIds.Add(entry.Key);
            lastValuePerId[entry.Key] = entry.Value;
        }
        return orderedIds.Select(id => new KeyValuePair<Guid, string>(id, lastValuePerId[id])).ToList();
    }
}
