/*
 * Keeps allocation entries, each keyed by an ltree path in the OrgUnitPath column, in step with
 * changes to the organisational structure's data sets. Data sets are told apart by DisplayOrder:
 * 1, 2 and 3 hold org units, positions and employees, and 4 and 5 hold relation rows that combine
 * two or three of those keys. Each public entry point loads the org structure, finds the changed
 * data set and picks a delete or path-rewrite strategy from its DisplayOrder. Path labels are
 * built from an escaped row id joined to the source data set's label, so the same row id in two
 * data sets gives different labels. Deletes go through EF bulk operations or raw PostgreSQL
 * ltree/lquery SQL on the shared context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Npgsql;
using WelveLia.Application.Interfaces.Allocation;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Extensions;
using ConnectionState = System.Data.ConnectionState;
using System.Data.Common;

namespace WelveLia.Services.Allocation;

/// <summary>
/// Each entry point returns quietly when the org structure or the data set cannot be found, but
/// throws if the structure lacks exactly one data set for each of display orders 1, 2 and 3.
/// </summary>
public sealed class OhsRelatedDataSyncService : IOhsRelatedDataSyncService
{
    /// <summary>
    /// Shared by EF queries, raw SQL and the direct reader, so all of them run on the same
    /// connection and any transaction open on it.
    /// </summary>
    private PSDatabaseContext db;
    private IOrgStructureService orgStructureService;

    /// <summary>
    /// Schema-qualified, already quoted names for the raw SQL statements, which EF does not map for
    /// us.
    /// </summary>
    private const string AllocationEntriesTable = "\"ProcessModeling\".\"AllocationEntries\"";
    private const string OrgUnitPathColumn = "\"OrgUnitPath\"";

    /// <summary>
    /// Ids of the three base data sets (display orders 1, 2 and 3), used as the data-set part of
    /// each path label.
    /// </summary>
    private sealed record RootDataSetIds(Guid OrgUnits, Guid Positions, Guid Employees);

    public OhsRelatedDataSyncService(PSDatabaseContext db, IOrgStructureService orgStructureService)
    {
        this.db               = db;
        this.orgStructureService = orgStructureService;
    }

    // =========================================================================
    // Public entry points
    // =========================================================================

    public Task SyncOnDeleteOrgStructureAsync(CancellationToken ct)    // delete table rows
    {
        return db.AllocationEntries.ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Deletes entries for removed rows of a single-key data set; display orders 4 and 5 and any
    /// others fall through the switch and do nothing here.
    /// </summary>
    public async Task SyncOnDeleteRowsAsync(
        Guid dataSetId,
        IReadOnlyCollection<string> deletedRowIds,
        CancellationToken ct)
    {
        // An empty list returns before the org structure is loaded, so no query runs.
        if (deletedRowIds.Count == 0) return;

        var orgStructure = await orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(ct);
        if (orgStructure is null) return;

        var dataSet = orgStructure.DataSets.FirstOrDefault(d => d.Id == dataSetId);
        if (dataSet is null) return;

        var dataSetIds = ResolveRootDataSetIds(orgStructure);

        // Org units start every path, so removing one also removes its whole subtree; a position
        // or employee may sit at any depth, so it is matched anywhere in the path.
        switch (dataSet.DisplayOrder)
        {
            case 1 : await DeleteByOrgUnitPrefixesAsync (deletedRowIds, dataSetIds.OrgUnits,  ct); break;
            case 2 : await DeleteBySegmentAsync         (deletedRowIds, dataSetIds.Positions, ct); break;
            case 3 : await DeleteBySegmentAsync         (deletedRowIds, dataSetIds.Employees, ct); break;
        }
    }

    /// <summary>
    /// Removes entries by path depth alone, so no row ids are needed: emptying org units clears
    /// every entry, positions or position relations drop paths with two or more labels, and
    /// employees or employee relations drop only three-label paths.
    /// </summary>
    public async Task SyncOnDeleteAllRowsAsync(Guid dataSetId, CancellationToken ct)
    {
        var orgStructure = await orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(ct);
        if (orgStructure is null) return;

        var dataSet = orgStructure.DataSets.FirstOrDefault(d => d.Id == dataSetId);
        if (dataSet is null) return;

        switch (dataSet.DisplayOrder)
        {
            case 1:
                await db.AllocationEntries.ExecuteDeleteAsync(ct);
                break;

            case 2:
            case 4:
                await db.AllocationEntries
                    .Where(e => e.OrgUnitPath.NLevel >= 2)
                    .ExecuteDeleteAsync(ct);
                break;

            case 3:
            case 5:
                await db.AllocationEntries
                    .Where(e => e.OrgUnitPath.NLevel == 3)
                    .ExecuteDeleteAsync(ct);
                break;
        }
    }

    /// <summary>
    /// Here the deleted keys are dictionaries keyed by field Name, so single-key data sets pull
    /// their primary-key value and relation data sets build composite paths from several columns.
    /// </summary>
    public async Task SyncOnDeleteCompositePkRowsAsync(
        Guid dataSetId,
        IReadOnlyCollection<Dictionary<string, string>> deletedKeys,
        CancellationToken ct)
    {
        if (deletedKeys.Count == 0) return;

        var orgStructure = await orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(ct);
        if (orgStructure is null) return;

        var dataSet = orgStructure.DataSets.FirstOrDefault(d => d.Id == dataSetId);
        if (dataSet is null) return;

        var dataSetIds = ResolveRootDataSetIds(orgStructure);

        switch (dataSet.DisplayOrder)
        {
            case 1: await DeleteByOrgUnitPrefixesAsync(ExtractRowIds(deletedKeys, dataSet), dataSetIds.OrgUnits,  ct); break;
            case 2: await DeleteBySegmentAsync        (ExtractRowIds(deletedKeys, dataSet), dataSetIds.Positions, ct); break;
            case 3: await DeleteBySegmentAsync        (ExtractRowIds(deletedKeys, dataSet), dataSetIds.Employees, ct); break;
            // Deleting a position relation removes the org-unit/position path and every employee
            // path beneath it, while an employee relation removes only its exact three-label path.
            case 4: await SyncOnDeletePositionsRelsAsync(dataSet, deletedKeys, orgStructure, dataSetIds, ct);          break;
            case 5: await SyncOnDeleteEmployeesRelsAsync(dataSet, deletedKeys, orgStructure, dataSetIds, ct);          break;
        }
    }

    /// <summary>
    /// Order matters: primary-key renames rewrite paths first, so the foreign-key step, which
    /// matches on the rows' new key values, finds paths that already carry the new segment;
    /// composite relation keys are handled last.
    /// </summary>
    public async Task SyncOnUpdateRowsAsync(
        Guid dataSetId,
        IReadOnlyCollection<Dictionary<string, object?>> rows,
        IReadOnlyCollection<Dictionary<string, string>>? oldPrimaryKeys,
        CancellationToken ct)
    {
        var orgStructure = await orgStructureService.GetOrgStructureWithParentAndChildAndFieldsAsync(ct);
        if (orgStructure is null) return;

        var dataSet = orgStructure.DataSets.FirstOrDefault(d => d.Id == dataSetId);
        if (dataSet is null) return;

        var dataSetIds = ResolveRootDataSetIds(orgStructure);

        await HandlePkChangesAsync(dataSet, rows, oldPrimaryKeys, dataSetIds, ct);
        await HandleFkChangesAsync(dataSet, rows, orgStructure, dataSetIds, ct);
        await HandleCompositeRelsUpdateAsync(dataSet, oldPrimaryKeys, orgStructure, dataSetIds, ct);
    }

    // =========================================================================
    // Private helpers
    // =========================================================================
    
    private async Task DeleteByOrgUnitPrefixesAsync(
        IReadOnlyCollection<string> rowIds, Guid dataSetId, CancellationToken ct)
    {
        // Each id becomes a one-label path, for example row "A" in org units gives just the label
        // for A in that data set.
        var prefixes = rowIds
            .Select(id => new[] { (rowId: id, sourceDataSetId: dataSetId) }.ToLTree())
            .ToArray();

        // Removes the org unit's own entry and every entry beneath it.
        await db.AllocationEntries
            .Where(e => prefixes.Any(p => e.OrgUnitPath == p || e.OrgUnitPath.IsDescendantOf(p)))
            .ExecuteDeleteAsync(ct);
    }

    private async Task DeleteBySegmentAsync(
        IReadOnlyCollection<string> rowIds, Guid dataSetId, CancellationToken ct)
    {
        // The lquery "*.seg.*" matches any path that holds this label at any level, including a
        // one-label path, since "*" can match zero labels.
        var lqueries = rowIds
            .Select(id => $"*.{id.EscapeLTreeRowId()}{dataSetId.ToLTreeLabel()}.*")
            .ToArray();

        // The patterns are passed as one array parameter and tested with "~ ANY", so a single
        // statement deletes for all ids.
        await db.Database.ExecuteSqlRawAsync(
            $"DELETE FROM {AllocationEntriesTable} WHERE {OrgUnitPathColumn} ~ ANY(@lqueries::lquery[])",
            [new NpgsqlParameter("lqueries", lqueries)],
            ct);
    }
    
    /// <summary>
    /// Each key array becomes a multi-label prefix; the matching path and all its descendants are
    /// removed, for example org unit plus position also takes the employee paths under it.
    /// </summary>
    private async Task DeleteByPrefixesAsync(
        IReadOnlyCollection<(string rowId, Guid dataSetId)[]> prefixKeys, CancellationToken ct)
    {
        var prefixes = prefixKeys.Select(keys => keys.ToLTree()).ToArray();

        await db.AllocationEntries
            .Where(e => prefixes.Any(p => e.OrgUnitPath == p || e.OrgUnitPath.IsDescendantOf(p)))
            .ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Removes only paths equal to a built key, leaving any longer or shorter paths in place.
    /// </summary>
    private async Task DeleteExactPathsAsync(
        IReadOnlyCollection<(string rowId, Guid dataSetId)[]> exactKeys, CancellationToken ct)
    {
        var paths = exactKeys.Select(keys => keys.ToLTree()).ToArray();

        await db.AllocationEntries
            .Where(e => paths.Contains(e.OrgUnitPath))
            .ExecuteDeleteAsync(ct);
    }

    private async Task SyncOnDeletePositionsRelsAsync(
        DataSet posRelsDataSet,
        IReadOnlyCollection<Dictionary<string, string>> deletedKeys,
        OrganizationalStructure orgStructure,
        RootDataSetIds dataSetIds,
        CancellationToken ct)
    {
        // The deleted keys are looked up by these names, so a key dictionary missing a column
        // throws KeyNotFoundException.
        var (orgUnitAlias, positionAlias) = ResolvePositionsRelsAliases(posRelsDataSet, orgStructure);

        var prefixKeys = deletedKeys
            .Select(key => new[]
            {
                (rowId: key[orgUnitAlias], sourceDataSetId: dataSetIds.OrgUnits),
                (rowId: key[positionAlias], sourceDataSetId: dataSetIds.Positions)
            })
            .ToArray();

        await DeleteByPrefixesAsync(prefixKeys, ct);
    }

    private async Task SyncOnDeleteEmployeesRelsAsync(
        DataSet empRelsDataSet,
        IReadOnlyCollection<Dictionary<string, string>> deletedKeys,
        OrganizationalStructure orgStructure,
        RootDataSetIds dataSetIds,
        CancellationToken ct)
    {
        // The employee relation's composite foreign key points into the position-relations data
        // set (display order 4), which must exist exactly once.
        var posRelsDataSet = orgStructure.DataSets.Single(d => d.DisplayOrder == 4);
        var (orgUnitAlias, positionAlias, employeeAlias) = ResolveEmployeesRelsAliases(empRelsDataSet, posRelsDataSet, orgStructure);

        var exactKeys = deletedKeys
            .Select(key => new[]
            {
                (rowId: key[orgUnitAlias], sourceDataSetId: dataSetIds.OrgUnits),
                (rowId: key[positionAlias], sourceDataSetId: dataSetIds.Positions),
                (rowId: key[employeeAlias], sourceDataSetId: dataSetIds.Employees)
            })
            .ToArray();

        await DeleteExactPathsAsync(exactKeys, ct);
    }

    /// <summary>
    /// Uses the old primary keys of relation rows (display orders 4 and 5), here keyed by field
    /// Alias, and deletes the paths those old keys built; other display orders do nothing.
    /// </summary>
    private async Task HandleCompositeRelsUpdateAsync(
        DataSet dataSet,
        IReadOnlyCollection<Dictionary<string, string>>? oldPrimaryKeys,
        OrganizationalStructure orgStructure,
        RootDataSetIds dataSetIds,
        CancellationToken ct)
    {
        // With no old keys there is nothing to remove, so a null or empty collection returns at
        // once.
        if (oldPrimaryKeys is null || oldPrimaryKeys.IsEmpty()) return;

        switch (dataSet.DisplayOrder)
        {
            case 4:
                var (orgUnitAlias, positionAlias) = ResolvePositionsRelsAliasFields(dataSet, orgStructure);

                var prefixKeys = oldPrimaryKeys
                    .Select(key => new[]
                    {
                        (rowId: key[orgUnitAlias], sourceDataSetId: dataSetIds.OrgUnits),
                        (rowId: key[positionAlias], sourceDataSetId: dataSetIds.Positions)
                    })
                    .ToArray();

                await DeleteByPrefixesAsync(prefixKeys, ct);
                break;

            case 5:
                var posRelsDataSet = orgStructure.DataSets.Single(d => d.DisplayOrder == 4);
                var (orgUnitAlias1, positionAlias1, employeeAlias) = ResolveEmployeesRelsAliasFields(dataSet, posRelsDataSet, orgStructure);

                var exactKeys = oldPrimaryKeys
                    .Select(key => new[]
                    {
                        (rowId: key[orgUnitAlias1], sourceDataSetId: dataSetIds.OrgUnits),
                        (rowId: key[positionAlias1], sourceDataSetId: dataSetIds.Positions),
                        (rowId: key[employeeAlias], sourceDataSetId: dataSetIds.Employees)
                    })
                    .ToArray();

                await DeleteExactPathsAsync(exactKeys, ct);
                break;
        }
    }

    /// <summary>
    /// Returns the Alias of the first child field in each parent relationship from the
    /// position-relations data set to org units and to positions; each relationship must exist
    /// exactly once.
    /// </summary>
    private static (string OrgUnitAlias, string PositionAlias) ResolvePositionsRelsAliasFields(
        DataSet posRelsDataSet, OrganizationalStructure orgStructure)
    {
        var orgUnitsId  = orgStructure.DataSets.Single(d => d.DisplayOrder == 1).Id;
        var positionsId = orgStructure.DataSets.Single(d => d.DisplayOrder == 2).Id;

        var orgUnitAlias = posRelsDataSet.ParentRelationships
            .Single(r => r.ParentDataSetId == orgUnitsId)
            .ChildFields.First().Alias;

        var positionAlias = posRelsDataSet.ParentRelationships
            .Single(r => r.ParentDataSetId == positionsId)
            .ChildFields.First().Alias;

        return (orgUnitAlias, positionAlias);
    }

    /// <summary>
    /// Like ResolveEmployeesRelsAliases but returns Alias values, matching how update key
    /// dictionaries are keyed.
    /// </summary>
    private static (string OrgUnitAlias, string PositionAlias, string EmployeeAlias) ResolveEmployeesRelsAliasFields(
        DataSet empRelsDataSet, DataSet posRelsDataSet, OrganizationalStructure orgStructure)
    {
        var employeesId = orgStructure.DataSets.Single(d => d.DisplayOrder == 3).Id;
        var employeeAlias = empRelsDataSet.ParentRelationships
            .Single(r => r.ParentDataSetId == employeesId)
            .ChildFields.First().Alias;

        var (orgUnitFkAlias, positionFkAlias) = ResolveEmpRelsPositionsFkNames(empRelsDataSet, posRelsDataSet, orgStructure, useAlias: true);

        return (orgUnitFkAlias, positionFkAlias, employeeAlias);
    }

    /// <summary>
    /// Finds the two employee-relation fields that form the composite foreign key to position
    /// relations: first the position-relation field names for its org unit and position links, then
    /// those fields' ids, then the employee-relation fields whose FieldIdForCompositeForeignKey
    /// equals each id.
    /// </summary>
    private static (string OrgUnitFkName, string PositionFkName) ResolveEmpRelsPositionsFkNames(
        DataSet empRelsDataSet, DataSet posRelsDataSet,
        OrganizationalStructure orgStructure,
        bool useAlias)
    {
        var orgUnitsId  = orgStructure.DataSets.Single(d => d.DisplayOrder == 1).Id;
        var positionsId = orgStructure.DataSets.Single(d => d.DisplayOrder == 2).Id;

        var posRelsOrgUnitFieldName = posRelsDataSet.ParentRelationships
            .Single(r => r.ParentDataSetId == orgUnitsId)
            .ChildFields.First().Name;

        var posRelsPositionFieldName = posRelsDataSet.ParentRelationships
            .Single(r => r.ParentDataSetId == positionsId)
            .ChildFields.First().Name;

        // Names must be unique within the position-relations fields, since Single throws on zero
        // or several matches.
        var posRelsOrgUnitFieldId  = posRelsDataSet.Fields.Single(f => f.Name == posRelsOrgUnitFieldName).Id;
        var posRelsPositionFieldId = posRelsDataSet.Fields.Single(f => f.Name == posRelsPositionFieldName).Id;

        var orgUnitFkField  = empRelsDataSet.Fields.First(f => f.IsPartOfCompositeForeignKey
            && f.FieldIdForCompositeForeignKey == posRelsOrgUnitFieldId);
        var positionFkField = empRelsDataSet.Fields.First(f => f.IsPartOfCompositeForeignKey
            && f.FieldIdForCompositeForeignKey == posRelsPositionFieldId);

        // Callers pick Alias for update keys and Name for delete keys.
        return useAlias
            ? (orgUnitFkField.Alias, positionFkField.Alias)
            : (orgUnitFkField.Name,  positionFkField.Name);
    }

    /// <summary>
    /// Rows and old keys are paired by position, so the i-th old key must belong to the i-th row;
    /// only base data sets (display orders 1 to 3) are handled.
    /// </summary>
    private async Task HandlePkChangesAsync(
        DataSet dataSet,
        IReadOnlyCollection<Dictionary<string, object?>>? rows,
        IReadOnlyCollection<Dictionary<string, string>>? oldPrimaryKeys,
        RootDataSetIds dataSetIds,
        CancellationToken ct)
    {
        if (oldPrimaryKeys is null || oldPrimaryKeys.IsEmpty()) return;

        // Relation data sets give null here, and their key changes are left to
        // HandleCompositeRelsUpdateAsync.
        var dataSetId = ResolveDataSetIdForDisplayOrder(dataSet.DisplayOrder, dataSetIds);
        if (dataSetId is null) return;

        var pkField = dataSet.Fields.Single(f => f.IsPrimaryKey);

        // Stops at the shorter of the two collections, so extra rows or extra keys are ignored.
        for (int i = 0; i < rows!.Count && i < oldPrimaryKeys.Count; i++)
        {
            var row = rows.ElementAt(i);
            var oldKey = oldPrimaryKeys.ElementAt(i);
            if (!oldKey.TryGetValue(pkField.Alias, out var oldPkValue)) continue;

            if (!row.TryGetValue(pkField.Alias, out var newPkVal)) continue;
            var newPkValue = newPkVal?.ToString();
            // An empty new key or an unchanged key leaves the paths as they are.
            if (string.IsNullOrEmpty(newPkValue) || oldPkValue == newPkValue) continue;

            var oldSeg = oldPkValue.EscapeLTreeRowId() + dataSetId.Value.ToLTreeLabel();
            var newSeg = newPkValue.EscapeLTreeRowId() + dataSetId.Value.ToLTreeLabel();

            // Org units only ever head a path, so they are matched as a prefix; positions and
            // employees can sit anywhere, so the pattern allows labels on both sides.
            var lquery = dataSet.DisplayOrder == 1
                ? $"{oldSeg}.*"
                : $"*.{oldSeg}.*";

            // Text REPLACE swaps the old segment for the new one and casts back to ltree, for
            // example a path "OLD.P" becomes "NEW.P" when oldSeg is "OLD" and newSeg is "NEW".
            await db.Database.ExecuteSqlRawAsync(
                $"UPDATE {AllocationEntriesTable} " +
                $"SET {OrgUnitPathColumn} = REPLACE({OrgUnitPathColumn}::text, @oldSeg, @newSeg)::ltree " +
                $"WHERE {OrgUnitPathColumn} ~ @lquery::lquery OR {OrgUnitPathColumn}::text = @oldSeg",
                [new NpgsqlParameter("oldSeg", oldSeg), new NpgsqlParameter("newSeg", newSeg), new NpgsqlParameter("lquery", lquery)],
                ct);
        }
    }

    /// <summary>
    /// Drops entries for rows whose non-key foreign-key values differ from what the data-set table
    /// currently stores; the comparison only sees a change while the table still holds the previous
    /// values.
    /// </summary>
    private async Task HandleFkChangesAsync(
        DataSet dataSet,
        IReadOnlyCollection<Dictionary<string, object?>>? rows,
        OrganizationalStructure orgStructure,
        RootDataSetIds dataSetIds,
        CancellationToken ct)
    {
        // Fields that are both primary and foreign key are left out, since key changes are handled
        // by the path rewrite.
        var relevantFkFields = dataSet.Fields
            .Where(f => f.IsForeignKey && !f.IsPrimaryKey)
            .ToList();

        if (relevantFkFields.Count == 0) return;

        var pkField = dataSet.Fields.Single(f => f.IsPrimaryKey);
        // Rows without a primary-key value, or with a null one, are skipped.
        var rowIds  = rows!
            .Select(r => r.TryGetValue(pkField.Alias, out var v) ? v?.ToString() : null)
            .Where(id => id is not null)
            .Select(id => id!)
            .ToArray();

        if (rowIds.Length == 0) return;

        var currentFkValues = await SelectCurrentFkValuesAsync(dataSet, rowIds, relevantFkFields, ct);

        // A row counts as changed when any foreign key's new value, compared as a string, differs
        // from the stored one; rows not found in the table are never counted as changed.
        var changedRows = rows
            .Where(row =>
            {
                if (!row.TryGetValue(pkField.Alias, out var rowIdObj)) return false;
                var rowId = rowIdObj?.ToString() ?? string.Empty;
                if (!currentFkValues.TryGetValue(rowId, out var currentRow)) return false;
                return relevantFkFields.Any(fk =>
                {
                    // New values come from the row by Alias and stored values by column Name,
                    // because the reader names columns after the fields' Names.
                    var newVal = row.TryGetValue(fk.Alias, out var v) ? v?.ToString() : null;
                    var oldVal = currentRow.TryGetValue(fk.Name, out var c) ? c : null;
                    return newVal != oldVal;
                });
            })
            .ToList();

        if (changedRows.Count == 0) return;

        var changedIds = changedRows
            .Select(r => r.TryGetValue(pkField.Alias, out var v) ? v?.ToString() : null)
            .Where(id => id is not null)
            .Select(id => id!)
            .ToList();

        var dataSetId = ResolveDataSetIdForDisplayOrder(dataSet.DisplayOrder, dataSetIds);
        if (dataSetId is null) return;

        // Only the changed rows' segments are deleted, so each of their entries is removed
        // wherever that row appears in a path.
        await DeleteBySegmentAsync(changedIds, dataSetId.Value, ct);
    }

    /// <summary>
    /// Reads the primary key and the given foreign-key columns straight from the data set's
    /// physical table, returning a map from key value to a map of column name to value.
    /// </summary>
    private async Task<Dictionary<string, Dictionary<string, string?>>> SelectCurrentFkValuesAsync(
        DataSet dataSet,
        IReadOnlyCollection<string> rowIds,
        IReadOnlyList<DataSetField> fkFields,
        CancellationToken ct)
    {
        var pkField   = dataSet.Fields.Single(f => f.IsPrimaryKey);
        // Each data set has its own table in the "DataSets" schema, named from its id.
        var tableName = $"\"DataSets\".\"dataset_{dataSet.Id}\"";
        var fkCols    = string.Join(", ", fkFields.Select(f => QuoteIdentifier(f.Name)));

        // The context's connection is reused and opened only when it is closed, so the read sees
        // the same session as the other statements.
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"SELECT {QuoteIdentifier(pkField.Name)}, {fkCols} " +
            $"FROM {tableName} " +
            $"WHERE {QuoteIdentifier(pkField.Name)} = ANY(@rowIds)";

        // Joins the open EF transaction, if any, so the read can see uncommitted changes made in
        // it.
        cmd.Transaction = db.Database.CurrentTransaction?.GetDbTransaction();
        cmd.Parameters.Add(new NpgsqlParameter("rowIds", rowIds.ToArray()));

        var result = new Dictionary<string, Dictionary<string, string?>>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);

        while (await reader.ReadAsync(ct))
        {
            // Values are read with GetString, so the key and foreign-key columns are expected to
            // be text; rows with a null key are skipped and a repeated key keeps its last row.
            var id = reader.IsDBNull(0) ? null : reader.GetString(0);
            if (id is null) continue;

            var row = new Dictionary<string, string?>();
            for (int i = 1; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetString(i);

            result[id] = row;
        }

        return result;
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote, for example a"b becomes
    /// "a""b"; null gives an empty quoted name.
    /// </summary>
    private static string QuoteIdentifier(string? name) =>
        $"\"{name?.Replace("\"", "\"\"")}\"";

    /// <summary>
    /// Takes the primary-key value from each deleted-key dictionary by matching the key field's
    /// Name case-insensitively; dictionaries lacking it, or with a null value, are dropped.
    /// </summary>
    private static List<string> ExtractRowIds(
        IReadOnlyCollection<Dictionary<string, string>> deletedKeys,
        DataSet dataSet)
    {
        var pkName = dataSet.Fields.Single(f => f.IsPrimaryKey).Name;

        return deletedKeys
            .Select(k => k.FirstOrDefault(p => p.Key.Equals(pkName, StringComparison.OrdinalIgnoreCase)).Value)
            .Where(v => v is not null)
            .Select(v => v!)
            .ToList();
    }

    /// <summary>
    /// Despite its name, returns the Name of each relationship's first child field, which matches
    /// how deleted-key dictionaries are keyed.
    /// </summary>
    private static (string OrgUnitAlias, string PositionAlias) ResolvePositionsRelsAliases(
        DataSet posRelsDataSet, OrganizationalStructure orgStructure)
    {
        var orgUnitsId  = orgStructure.DataSets.Single(d => d.DisplayOrder == 1).Id;
        var positionsId = orgStructure.DataSets.Single(d => d.DisplayOrder == 2).Id;

        var orgUnitAlias = posRelsDataSet.ParentRelationships
            .Single(r => r.ParentDataSetId == orgUnitsId)
            .ChildFields.First().Name;

        var positionAlias = posRelsDataSet.ParentRelationships
            .Single(r => r.ParentDataSetId == positionsId)
            .ChildFields.First().Name;

        return (orgUnitAlias, positionAlias);
    }

    /// <summary>
    /// Returns field Names for the employee link and the composite org-unit and position links, for
    /// building exact paths from deleted keys.
    /// </summary>
    private static (string OrgUnitAlias, string PositionAlias, string EmployeeAlias) ResolveEmployeesRelsAliases(
        DataSet empRelsDataSet, DataSet posRelsDataSet, OrganizationalStructure orgStructure)
    {
        var employeesId = orgStructure.DataSets.Single(d => d.DisplayOrder == 3).Id;
        var employeeAlias = empRelsDataSet.ParentRelationships
            .Single(r => r.ParentDataSetId == employeesId)
            .ChildFields.First().Name;

        var (orgUnitFkAlias, positionFkAlias) = ResolveEmpRelsPositionsFkNames(empRelsDataSet, posRelsDataSet, orgStructure, useAlias: false);

        return (orgUnitFkAlias, positionFkAlias, employeeAlias);
    }

    /// <summary>
    /// Throws when any of display orders 1, 2 or 3 is missing or appears more than once.
    /// </summary>
    private static RootDataSetIds ResolveRootDataSetIds(OrganizationalStructure orgStructure) =>
        new(
            orgStructure.DataSets.Single(d => d.DisplayOrder == 1).Id,
            orgStructure.DataSets.Single(d => d.DisplayOrder == 2).Id,
            orgStructure.DataSets.Single(d => d.DisplayOrder == 3).Id);
    
    /// <summary>
    /// Only base data sets map to a path label source; relation data sets and null give null.
    /// </summary>
    private static Guid? ResolveDataSetIdForDisplayOrder(int? displayOrder, RootDataSetIds ids) =>
        displayOrder switch
        {
            1 => ids.OrgUnits,
            2 => ids.Positions,
            3 => ids.Employees,
            _ => null
        };
}
