using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation;

using Infrastructure.Persistence.Configuration;
using Services.TableManagement;

/// <summary>
/// Encapsulates the resolved dataset/field metadata for an OHS structure and provides
/// SQL query-part builders.
/// </summary>
internal sealed class OhsEmployeeQueryContext
{
    private readonly OrganizationalStructure _orgStructure;
    private readonly DataSet _orgUnits;
    private readonly DataSet _positions;
    private readonly DataSet _employees;
    private readonly string _orgUnitPk;
    private readonly DataSetField? _orgUnitSelfFk;
    private readonly bool _hasSelfRef;

    /// <summary>
    /// Employee field whose value is returned as <c>Value</c>;
    /// when absent the constant <c>'1'</c> is returned instead.
    /// </summary>
    private readonly DataSetField? _employeeField;

    private OhsEmployeeQueryContext(
        OrganizationalStructure orgStructure,
        DataSet orgUnits,
        DataSet positions,
        DataSet employees,
        DataSetField? employeeField)
    {
        _orgStructure   = orgStructure;
        _orgUnits       = orgUnits;
        _positions      = positions;
        _employees      = employees;
        _orgUnitPk      = orgUnits.Fields.First(f => f.IsPrimaryKey).Name;
        _orgUnitSelfFk  = orgUnits.Fields.FirstOrDefault(f => f.IsForeignKey);
        _hasSelfRef     = _orgUnitSelfFk is not null;
        _employeeField  = employeeField;
    }

    /// <summary>
    /// Returns <see langword="true"/> when the OrgUnits dataset has a self-reference FK
    /// and recursive CTEs can be safely used for descendant/ancestor queries.
    /// </summary>
    public bool HasSelfRef => _hasSelfRef;

    /// <summary>
    /// Builds an LTree holding a single segment for the given org unit id in the OrgUnits dataset.
    /// </summary>
    public LTree BuildOrgUnitPath(string orgUnitId)
        => LTreeExtensions.ToLTree([(orgUnitId, _orgUnits.Id)]);

    // ── factory ──────────────────────────────────────────────────────────────

    public static OhsEmployeeQueryContext From(
        OrganizationalStructure orgStructure,
        DataSetField? employeeField)
        => new (
            orgStructure,
            orgStructure.DataSets.Single(p => p.DisplayOrder == 1),
            orgStructure.DataSets.Single(p => p.DisplayOrder == 2),
            orgStructure.DataSets.Single(p => p.DisplayOrder == 3),
            employeeField);

    private string ValueExpr
        => _employeeField is null
            ? "'1'"
            : $"CAST(e.{Q(_employeeField.Name)} AS TEXT)";

    /// <summary>
    /// Returns one query part for the given <paramref name="keySet"/> at sequence
    /// <paramref name="idx"/>.  Dispatches to the flexible path when
    /// <c>OrgStructureTemplate == Flexible</c>; otherwise uses the simple Position-dataset path.
    /// </summary>
    public EmployeeQueryPart BuildQueryPart(OrgStructureHierarchyKeyDto keySet, int idx)
    {
        return _orgStructure.OrgStructureTemplate == OrgStructureTemplate.FlexiblePattern
            ? BuildFlexiblePart(keySet, idx)
            : BuildSimplePart(keySet, idx);
    }

    /// <summary>
    /// CTE that expands a set of root org-unit nodes into all their descendants
    /// (including the roots themselves) using the dataset self-reference.
    /// Returns columns: <c>ParentId</c>, <c>Id</c>.
    ///
    /// The PG CYCLE terminator is included so cyclic org tree data does not break the query.
    /// </summary>
    public string? BuildAllDescendantsQuery(IReadOnlyCollection<string> rootIds)
    {
        if (!_hasSelfRef || !rootIds.Any())
            return null;

        var inList = string.Join(", ", rootIds.Select(id => $"'{Esc(id)}'"));

        return
            $"WITH RECURSIVE org_desc AS (\r\n" +
            $"    SELECT {Q(_orgUnitPk)} AS \"ParentId\", {Q(_orgUnitPk)} AS \"Id\"\r\n" +
            $"    FROM {Tbl(_orgUnits.Id)}\r\n" +
            $"    WHERE {Q(_orgUnitPk)} IN ({inList})\r\n" +
            $"    UNION ALL\r\n" +
            $"    SELECT org_desc.\"ParentId\", t.{Q(_orgUnitPk)} AS \"Id\"\r\n" +
            $"    FROM {Tbl(_orgUnits.Id)} t\r\n" +
            $"    INNER JOIN org_desc ON t.{Q(_orgUnitSelfFk!.Name)} = org_desc.\"Id\"\r\n" +
            $") CYCLE \"Id\" SET is_cycle TO true DEFAULT false USING cycle_path\r\n" +
            $"SELECT \"ParentId\", \"Id\" FROM org_desc WHERE NOT is_cycle"; // defense in depth
    }

    /// <summary>
    /// CTE that expands each target node into all its ancestors (excluding the node itself).
    /// Returns columns: <c>ParentId</c> (target id), <c>Id</c> (ancestor id).
    /// </summary>
    public string? BuildAllAncestorsQuery(IReadOnlyCollection<string> targetOrgUnitIds)
    {
        if (!_hasSelfRef || targetOrgUnitIds.Count == 0)
            return null;

        var inList = string.Join(", ", targetOrgUnitIds.Select(id => $"'{Esc(id)}'"));

        return
            $"WITH RECURSIVE org_anc AS (\r\n" +
            $"    SELECT {Q(_orgUnitPk)} AS \"ParentId\", {Q(_orgUnitPk)} AS \"Id\", {Q(_orgUnitSelfFk!.Name)} AS \"_AncFk\"\r\n" +
            $"    FROM {Tbl(_orgUnits.Id)}\r\n" +
            $"    WHERE {Q(_orgUnitPk)} IN ({inList})\r\n" +
            $"    UNION ALL\r\n" +
            $"    SELECT org_anc.\"ParentId\", t.{Q(_orgUnitPk)}, t.{Q(_orgUnitSelfFk!.Name)}\r\n" +
            $"    FROM {Tbl(_orgUnits.Id)} t\r\n" +
            $"    INNER JOIN org_anc ON t.{Q(_orgUnitPk)} = org_anc.\"_AncFk\"\r\n" +
            $"    WHERE org_anc.\"_AncFk\" IS NOT NULL\r\n" +
            $") CYCLE \"Id\" SET is_cycle TO true DEFAULT false USING cycle_path\r\n" +
            $"SELECT \"ParentId\", \"Id\" FROM org_anc WHERE NOT is_cycle AND \"Id\" != \"ParentId\""; // defense in depth
    }

    /// <summary>
    /// Query that returns all direct child org-unit ids for a set of parent ids.
    /// Returns columns: <c>ParentId</c>, <c>Id</c>.
    /// </summary>
    public string? BuildDirectChildrenQuery(IReadOnlyCollection<string> parentIds)
    {
        if (!_hasSelfRef || parentIds.Count == 0)
            return null;

        var inList = string.Join(", ", parentIds.Select(id => $"'{Esc(id)}'"));

        return
            $"SELECT ou.{Q(_orgUnitSelfFk!.Name)} AS \"ParentId\", ou.{Q(_orgUnitPk)} AS \"Id\"\r\n" +
            $"FROM {Tbl(_orgUnits.Id)} ou\r\n" +
            $"WHERE ou.{Q(_orgUnitSelfFk!.Name)} IN ({inList})";
    }

    /// <summary>
    /// Query that returns all root OrgUnit id values (WHERE self-FK IS NULL, or all rows
    /// for flat structures).
    /// </summary>
    public string BuildRootOrgUnitIdsQuery()
    {
        var pkCol    = Q(_orgUnitPk);
        var tbl      = Tbl(_orgUnits.Id);
        var rootWhere = _hasSelfRef ? $"ou.{Q(_orgUnitSelfFk!.Name)} IS NULL" : "TRUE";
        return
            $"SELECT ou.{pkCol} AS \"Id\"\r\n" +
            $"FROM {tbl} ou\r\n" +
            $"WHERE {rootWhere}";
    }

    /// <summary>
    /// Returns one drill-down query part for the children of <paramref name="parent"/>:
    /// the positions of an org unit, or the employees of a position.
    /// </summary>
    public EmployeeQueryPart BuildChildrenQueryPart(OrgStructureRequestKeyDto parent, int idx)
        => parent.PositionId is null
            ? BuildPositionsForOrgUnitPart(parent.OrgStructureId, idx)
            : BuildEmployeesForPositionPart(parent.OrgStructureId, parent.PositionId, idx);

    // ── flexible path ─────────────────────────────────────────────────────────

    private EmployeeQueryPart BuildFlexiblePart(OrgStructureHierarchyKeyDto keySet, int idx)
    {
        var ff      = ResolveFlexibleFields();
        var orgVal  = keySet.OrgStructureId;
        var employeeFk = _employeeField is not null
            ? $" LEFT JOIN {Tbl(_employees.Id)} e " +
              $"ON er.{Q(ff.EmplFld.Name)} = e.{Q(ff.EmplPkFld.Name)}"
            : string.Empty;
        var src      = $"FROM {Tbl(ff.EmployeesRels.Id)} er" + employeeFk;
        var valExpr  = ValueExpr;
        var select   = $"SELECT DISTINCT {idx} AS \"Idx\", er.{Q(ff.EmplFld.Name)} AS \"EmployeeId\", {valExpr} AS \"Value\"";

        // Exact employee check
        if (keySet.PositionId is { } flPos && keySet.EmployeeId is { } emp)
            return EmployeeQueryPart.NoCte(
                $"{select}\r\n{src}\r\nWHERE er.{Q(ff.OrgFld.Name)} = '{Esc(orgVal)}' AND er.{Q(ff.PosFld.Name)} = '{Esc(flPos)}' AND er.{Q(ff.EmplFld.Name)} = '{Esc(emp)}'");

        // All employees under a position
        if (keySet.PositionId is { } pos)
            return EmployeeQueryPart.NoCte(
                $"{select}\r\n{src}\r\nWHERE er.{Q(ff.OrgFld.Name)} = '{Esc(orgVal)}' AND er.{Q(ff.PosFld.Name)} = '{Esc(pos)}'");

        // All employees under org unit + descendants
        if (_hasSelfRef)
        {
            var cteName = $"org_tree_{idx}";
            return new EmployeeQueryPart(
                cteName,
                OrgTreeBody(orgVal, cteName),
                $"{select}\r\n{src}\r\nWHERE er.{Q(ff.OrgFld.Name)} IN (SELECT {Q(_orgUnitPk)} FROM {cteName})");
        }

        return EmployeeQueryPart.NoCte(
            $"{select}\r\n{src}\r\nWHERE er.{Q(ff.OrgFld.Name)} = '{Esc(orgVal)}'");
    }

    // ── simple path ───────────────────────────────────────────────────────────

    private EmployeeQueryPart BuildSimplePart(OrgStructureHierarchyKeyDto keySet, int idx)
    {
        var posPkFld = _positions.Fields.First(f => f.IsPrimaryKey);
        var posFkFld = _positions.Fields.First(f => f.IsForeignKey);
        var emplFkFld = _employees.Fields.First(f => f.IsForeignKey);
        var emplPkFld = _employees.Fields.First(f => f.IsPrimaryKey);
        var orgVal   = keySet.OrgStructureId;
        var valExpr  = ValueExpr;
        var select   = $"SELECT {idx} AS \"Idx\", e.{Q(emplPkFld.Name)} AS \"EmployeeId\", {valExpr} AS \"Value\"";
        var posJoin  = $"INNER JOIN {Tbl(_positions.Id)} p ON e.{Q(emplFkFld.Name)} = p.{Q(posPkFld.Name)}";

        // Exact employee check
        if (keySet.EmployeeId is { } exactEmp)
        {
            var where = keySet.PositionId is { } exactPos2
                ? $"WHERE e.{Q(emplPkFld.Name)} = '{Esc(exactEmp)}' AND e.{Q(emplFkFld.Name)} = '{Esc(exactPos2)}'"
                : $"WHERE e.{Q(emplPkFld.Name)} = '{Esc(exactEmp)}'";
            return EmployeeQueryPart.NoCte($"{select}\r\nFROM {Tbl(_employees.Id)} e\r\n{where}");
        }

        // All employees of a specific position
        if (keySet.PositionId is { } simplePos)
            return EmployeeQueryPart.NoCte(
                $"{select}\r\nFROM {Tbl(_employees.Id)} e\r\nWHERE e.{Q(emplFkFld.Name)} = '{Esc(simplePos)}'");

        // All employees under org unit + descendants
        if (_hasSelfRef)
        {
            var cteName = $"org_tree_{idx}";
            return new EmployeeQueryPart(
                cteName,
                OrgTreeBody(orgVal, cteName),
                $"{select}\r\nFROM {Tbl(_employees.Id)} e {posJoin}\r\nWHERE p.{Q(posFkFld.Name)} IN (SELECT {Q(_orgUnitPk)} FROM {cteName})");
        }

        return EmployeeQueryPart.NoCte(
            $"{select}\r\nFROM {Tbl(_employees.Id)} e {posJoin}\r\nWHERE p.{Q(posFkFld.Name)} = '{Esc(orgVal)}'");
    }

    // ── drill-down query support ──────────────────────────────────────────────

    /// <summary>
    /// Returns positions assigned to <paramref name="orgUnitId"/>.
    /// Output columns: Idx (=<paramref name="idx"/>), OrgStructureId, PositionId, EmployeeId (NULL).
    /// </summary>
    private EmployeeQueryPart BuildPositionsForOrgUnitPart(string orgUnitId, int idx)
    {
        var prefix = $"SELECT {idx} AS \"Idx\", '{Esc(orgUnitId)}' AS \"OrgStructureId\", ";

        if (_orgStructure.OrgStructureTemplate == OrgStructureTemplate.FlexiblePattern)
        {
            var src = ResolvePositionsRelsFields();
            return EmployeeQueryPart.NoCte(
                $"{prefix}pr.{Q(src.PosFld.Name)} AS \"PositionId\", NULL AS \"EmployeeId\"\r\n" +
                $"FROM {Tbl(src.PositionsRels.Id)} pr\r\n" +
                $"WHERE pr.{Q(src.OrgFld.Name)} = '{Esc(orgUnitId)}'");
        }

        var posPkFld = _positions.Fields.First(f => f.IsPrimaryKey);
        var posFkFld = _positions.Fields.First(f => f.IsForeignKey);
        return EmployeeQueryPart.NoCte(
            $"{prefix}p.{Q(posPkFld.Name)} AS \"PositionId\", NULL AS \"EmployeeId\"\r\n" +
            $"FROM {Tbl(_positions.Id)} p\r\n" +
            $"WHERE p.{Q(posFkFld.Name)} = '{Esc(orgUnitId)}'");
    }

    /// <summary>
    /// Returns employees assigned to <paramref name="positionId"/> within <paramref name="orgUnitId"/>.
    /// Output columns: Idx (=<paramref name="idx"/>), OrgStructureId, PositionId, EmployeeId.
    /// </summary>
    private EmployeeQueryPart BuildEmployeesForPositionPart(string orgUnitId, string positionId, int idx)
    {
        var prefix = $"SELECT {idx} AS \"Idx\", '{Esc(orgUnitId)}' AS \"OrgStructureId\", '{Esc(positionId)}' AS \"PositionId\", ";

        if (_orgStructure.OrgStructureTemplate == OrgStructureTemplate.FlexiblePattern)
        {
            var src = ResolveFlexibleFields();
            return EmployeeQueryPart.NoCte(
                $"{prefix}er.{Q(src.EmplFld.Name)} AS \"EmployeeId\"\r\n" +
                $"FROM {Tbl(src.EmployeesRels.Id)} er\r\n" +
                $"WHERE er.{Q(src.OrgFld.Name)} = '{Esc(orgUnitId)}' AND er.{Q(src.PosFld.Name)} = '{Esc(positionId)}'");
        }

        var emplPkFld = _employees.Fields.First(f => f.IsPrimaryKey);
        var emplFkFld = _employees.Fields.First(f => f.IsForeignKey);
        return EmployeeQueryPart.NoCte(
            $"{prefix}e.{Q(emplPkFld.Name)} AS \"EmployeeId\"\r\n" +
            $"FROM {Tbl(_employees.Id)} e\r\n" +
            $"WHERE e.{Q(emplFkFld.Name)} = '{Esc(positionId)}'");
    }

    // ── field resolution helpers ──────────────────────────────────────────────

    private FlexibleFields ResolveFlexibleFields()
    {
        var right = _orgStructure.DataSets.FirstOrDefault(p => p.DisplayOrder == 4)
            ?? throw new Application.Exceptions.BusinessValidationException("Invalid OHS: missing Positions relations dataset");
        var allChr = _orgStructure.DataSets.FirstOrDefault(p => p.DisplayOrder == 5)
            ?? throw new Application.Exceptions.BusinessValidationException("Invalid OHS: missing Employees relations dataset");
        var ordered      = right.Fields.OrderBy(f => f.DisplayOrder).ToArray();
        var posRelsOrgFld  = ordered[0];
        var posRelsPosiFld = ordered[1];
        var fields = allChr.Fields;
        return new FlexibleFields(
            allChr,
            fields.First(f => f.IsPartOfCompositeForeignKey && f.FieldIdForCompositeForeignKey == posRelsOrgFld.Id),
            fields.First(f => f.IsPartOfCompositeForeignKey && f.FieldIdForCompositeForeignKey == posRelsPosiFld.Id),
            fields.First(f => f.IsForeignKey && !f.IsPartOfCompositeForeignKey),
            _employees.Fields.First(f => f.IsPrimaryKey));
    }

    private sealed record FlexibleFields(
        DataSet EmployeesRels,
        DataSetField OrgFld,
        DataSetField PosFld,
        DataSetField EmplFld,
        DataSetField EmplPkFld);

    private sealed record PositionsRelsFields(
        DataSet PositionsRels,
        DataSetField OrgFld,
        DataSetField PosFld);

    // ── SQL helpers ───────────────────────────────────────────────────────────

    /// <summary>
    /// Body of a recursive CTE named <paramref name="cteName"/> that walks from the org unit
    /// <paramref name="rootValue"/> down to all its descendants, guarding against cycles.
    /// </summary>
    private string OrgTreeBody(string rootValue, string cteName)
        => $"SELECT {Q(_orgUnitPk)}, ARRAY[{Q(_orgUnitPk)}::text] AS _cycle_guard\r\n" +
           $"FROM {Tbl(_orgUnits.Id)} WHERE {Q(_orgUnitPk)} = '{Esc(rootValue)}'\r\n" +
           $"UNION ALL\r\n" +
           $"SELECT t.{Q(_orgUnitPk)}, {cteName}._cycle_guard || t.{Q(_orgUnitPk)}::text\r\n" +
           $"FROM {Tbl(_orgUnits.Id)} t\r\n" +
           $"INNER JOIN {cteName} ON t.{Q(_orgUnitSelfFk!.Name)} = {cteName}.{Q(_orgUnitPk)}\r\n" +
           $"WHERE NOT (t.{Q(_orgUnitPk)}::text = ANY({cteName}._cycle_guard))";

    private static string Tbl(Guid id)
        => $"\"{SchemaNames.DataSets}\".\"{TableManagementService.GetTableName(id)}\"";

    private static string Q(string col)
        => "\"" + col?.Replace("\"", "\"\"") + "\"";

    private static string Esc(string? value)
        => value?.Replace("'", "''") ?? string.Empty;

    // ── existence-check query parts ───────────────────────────────────────────

    /// <summary>
    /// Returns one single-row query part that evaluates whether the given key exists in the runtime tables.
    /// </summary>
    public string BuildExistenceCheckQueryPart(OrgStructureHierarchyKeyDto key, int idx)
    {
        if (_orgStructure.OrgStructureTemplate == OrgStructureTemplate.FlexiblePattern)
        {
            return BuildFlexibleExistenceCheck(key, idx);
        }

        return BuildSimpleExistenceCheck(key, idx);
    }

    private string BuildSimpleExistenceCheck(OrgStructureHierarchyKeyDto key, int idx)
    {
        if (key.EmployeeId != null)
        {
            var emplPkFld = _employees.Fields.First(f => f.IsPrimaryKey);
            var emplFkFld = _employees.Fields.First(f => f.IsForeignKey);
            return $"SELECT {idx} AS \"Idx\"\r\n" +
                   $"FROM {Tbl(_employees.Id)} e\r\n" +
                   $"WHERE e.{Q(emplPkFld.Name)} = '{Esc(key.EmployeeId)}'" +
                   (key.PositionId != null
                       ? $"\r\n  AND e.{Q(emplFkFld.Name)} = '{Esc(key.PositionId)}'"
                       : string.Empty);
        }

        if (key.PositionId != null)
        {
            var posPkFld = _positions.Fields.First(f => f.IsPrimaryKey);
            var posFkFld = _positions.Fields.First(f => f.IsForeignKey);
            return $"SELECT {idx} AS \"Idx\"\r\n" +
                   $"FROM {Tbl(_positions.Id)} p\r\n" +
                   $"WHERE p.{Q(posPkFld.Name)} = '{Esc(key.PositionId)}'\r\n" +
                   $"  AND p.{Q(posFkFld.Name)} = '{Esc(key.OrgStructureId)}'";
        }

        // OrgUnit
        return $"SELECT {idx} AS \"Idx\"\r\n" +
               $"FROM {Tbl(_orgUnits.Id)} ou\r\n" +
               $"WHERE ou.{Q(_orgUnitPk)} = '{Esc(key.OrgStructureId)}'";
    }

    private string BuildFlexibleExistenceCheck(OrgStructureHierarchyKeyDto key, int idx)
    {
        if (key.EmployeeId != null)
        {
            var ff = ResolveFlexibleFields();
            return $"SELECT {idx} AS \"Idx\"\r\n" +
                   $"FROM {Tbl(ff.EmployeesRels.Id)} er\r\n" +
                   $"WHERE er.{Q(ff.OrgFld.Name)} = '{Esc(key.OrgStructureId)}'\r\n" +
                   $"  AND er.{Q(ff.PosFld.Name)} = '{Esc(key.PositionId)}'\r\n" +
                   $"  AND er.{Q(ff.EmplFld.Name)} = '{Esc(key.EmployeeId)}'";
        }

        if (key.PositionId != null)
        {
            var src = ResolvePositionsRelsFields();
            return $"SELECT {idx} AS \"Idx\"\r\n" +
                   $"FROM {Tbl(src.PositionsRels.Id)} pr\r\n" +
                   $"WHERE pr.{Q(src.OrgFld.Name)} = '{Esc(key.OrgStructureId)}'\r\n" +
                   $"  AND pr.{Q(src.PosFld.Name)} = '{Esc(key.PositionId)}'";
        }

        // OrgUnit
        return $"SELECT {idx} AS \"Idx\"\r\n" +
               $"FROM {Tbl(_orgUnits.Id)} ou\r\n" +
               $"WHERE ou.{Q(_orgUnitPk)} = '{Esc(key.OrgStructureId)}'";
    }

    private PositionsRelsFields ResolvePositionsRelsFields()
    {
        var positionsRelsDataset = _orgStructure.DataSets.FirstOrDefault(p => p.DisplayOrder == 4)
            ?? throw new Application.Exceptions.BusinessValidationException("Invalid OHS: missing Positions relations dataset");
        var ordered = positionsRelsDataset.Fields.OrderBy(f => f.DisplayOrder).ToArray();
        return new PositionsRelsFields(positionsRelsDataset, ordered[0], ordered[1]);
    }
}
