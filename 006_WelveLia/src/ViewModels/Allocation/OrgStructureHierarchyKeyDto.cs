/*
 * Names a place in the org hierarchy as an org unit, an optional position and an optional
 * employee, and converts it to and from an LTree path. BuildPath pairs each filled id with the
 * data set id of its level and joins the pairs through ToLTree. FromLTree splits a path and
 * rebuilds the key from the number of segments. A null position or employee is left out when the
 * key is written to JSON.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Common.Extensions;

namespace WelveLia.ViewModels.Allocation;

/// <summary>
/// Adds an employee id to the request key, whose base record holds OrgStructureId and PositionId.
/// </summary>
public record OrgStructureHierarchyKeyDto(string OrgStructureId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] 
    string? PositionId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? EmployeeId = null) : OrgStructureRequestKeyDto(OrgStructureId, PositionId)
{
    /// <summary>
    /// Only organizational structure is filled 
    /// </summary>
    public bool IsOnlyOrgStructureId()
    {
        // An empty string counts as missing, just like null.
        return !string.IsNullOrEmpty(OrgStructureId) 
               && string.IsNullOrEmpty(PositionId) 
               && string.IsNullOrEmpty(EmployeeId);
    }
    
    /// <summary>
    /// Builds the deepest filled prefix, so an employee without a position is dropped. For example,
    /// ("A", null, "E") matches neither of the first two branches and yields a one-segment path for
    /// A alone.
    /// </summary>
    public LTree BuildPath(Guid orgUnitDataSetId, Guid positionDataSetId, Guid employeeDataSetId)
    {
        var orgStructureId = OrgStructureId;
        var positionId = PositionId;
        var employeeId = EmployeeId;

        // Полная иерархия: OrgStructure -> Position -> Employee
        if (!string.IsNullOrEmpty(orgStructureId) && !string.IsNullOrEmpty(positionId) && !string.IsNullOrEmpty(employeeId))
        {
            return new[]
            {
                (orgStructureId, orgUnitDataSetId),
                (positionId, positionDataSetId),
                (employeeId, employeeDataSetId)
            }.ToLTree();
        }
        
        // Иерархия без сотрудника: OrgStructure -> Position
        if (!string.IsNullOrEmpty(orgStructureId) && !string.IsNullOrEmpty(positionId))
        {
            return new[]
            {
                (orgStructureId, orgUnitDataSetId),
                (positionId, positionDataSetId)
            }.ToLTree();
        }
        
        // Только OrgStructure
        if (!string.IsNullOrEmpty(orgStructureId))
        {
            return new[] { (orgStructureId, orgUnitDataSetId) }.ToLTree();
        }

        // Reached only when OrgStructureId is null or empty.
        throw new InvalidOperationException("Invalid hierarchy key");
    }

    /// <summary>
    /// Rebuilds the key from the segment count, keeping only each segment's row id (its Value; the Key is the level's data set). An empty path or
    /// more than three segments throws.
    /// </summary>
    public static OrgStructureHierarchyKeyDto FromLTree(LTree path)
    {
        var parts = path.SplitIntoOrgStructureKeys();

        // Two segments give the org unit and the position, and three also give the employee.
        return parts.Length switch
        {
            1 => new OrgStructureHierarchyKeyDto(parts[0].Value),
                
            2 => new OrgStructureHierarchyKeyDto(parts[0].Value, parts[1].Value),
                
            3 => new OrgStructureHierarchyKeyDto(parts[0].Value, parts[1].Value, parts[2].Value),
                
            _ => throw new InvalidOperationException("Invalid hierarchy path")
        };
    }

    /// <summary>
    /// Follows the same prefix rule as BuildPath, so an employee without a position is not shown,
    /// and a missing org unit throws instead of producing text.
    /// </summary>
    public override string ToString() =>
        !string.IsNullOrEmpty(OrgStructureId) && !string.IsNullOrEmpty(PositionId) && !string.IsNullOrEmpty(EmployeeId) 
            ? $"OrgStructureId: {OrgStructureId} -> PositionId: {PositionId} -> EmployeeId: {EmployeeId}" 
            : !string.IsNullOrEmpty(OrgStructureId) && !string.IsNullOrEmpty(PositionId) 
                ? $"OrgStructureId: {OrgStructureId} -> PositionId: {PositionId}"
                : !string.IsNullOrEmpty(OrgStructureId) 
                    ? "OrgStructureId: " + OrgStructureId
                    : throw new InvalidOperationException("Invalid hierarchy key");
}
