/*
 * Russian display strings used as localization values for org-structure view names, standard
 * column names and foreign-key column names.
 */
namespace WelveLia.Common;

/// <summary>
/// Константы для заполнения локализации для представлений оргструктуры
/// </summary>
public static class OrgStructLocalizationKeys
{
    /// <summary>
    /// Название представлений 
    /// </summary>
    public const string OrgUnits = "Организационная единица";
    public const string Positions = "Должности";
    public const string Employees = "Сотрудники";
    public const string PositionsRels = "Распределение должностей";
    public const string EmployeesRels = "Назначение на должность";
    public const string BusinessRole = "Бизнес-роли";
    public const string BusinessRoleOrgUnit = "Бизнес-роли орг. единиц";
    public const string BusinessRolePosition = "Бизнес-роли должностей";
    public const string BusinessRoleEmployee = "Бизнес-роли сотрудников";
    
    /// <summary>
    /// Стандартные названия полей 
    /// </summary>
    public const string Id = "Id";
    public const string ParentId = "Id Родителя";
    public const string Name = "Наименование";
    public const string FullName = "ФИО";
    
    /// <summary>
    /// Названия полей зависимостей
    /// </summary>
    public const string OrgUnitIdRef = "Организационная единица Id";
    /// <summary>
    /// Each reference label is its view name plus " Id". For example, OrgUnits gives
    /// "Организационная единица Id", and Positions gives "Должности Id".
    /// </summary>
    public const string PositionIdRef = "Должности Id";
    public const string EmployeeIdRef = "Сотрудники Id";
    /// <summary>
    /// This label is the exception to that pattern: it uses a singular form, while BusinessRole
    /// above is plural, so the two strings do not share a prefix.
    /// </summary>
    public const string BusinessRoleIdRef = "Бизнес-роль Id";
}
