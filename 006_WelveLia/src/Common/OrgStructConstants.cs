/*
 * Fixed order numbers for the org-structure tables used when building views. Org units come first,
 * then positions, employees, their two relation tables, and last business roles and their three
 * link tables.
 */
namespace WelveLia.Common;

/// <summary>
/// Константы для создания представлений оргструктуры
/// </summary>
public static class OrgStructConstants
{
    /// <summary>
    /// Порядки следования таблиц 
    /// </summary>
    public const int OrgUnitsSetOrder = 1;
    /// <summary>
    /// The values run in sequence from 1 to 9 with no gaps or repeats.
    /// </summary>
    public const int PositionsSetOrder = 2;
    public const int EmployeesSetOrder = 3;
    public const int PositionsRelsSetOrder = 4;
    public const int EmployeesRelsSetOrder = 5;
    public const int BusinessRoleSetOrder = 6;
    public const int BusinessRoleOrgUnitSetOrder = 7;
    public const int BusinessRolePositionSetOrder = 8;
    public const int BusinessRoleEmployeeSetOrder = 9;
    
}
