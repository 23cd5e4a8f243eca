/*
 * Names the built-in directory tables and the column keys of each. GetDefaultDirectories lists the
 * seven table names, while TABLE_NAME_WITH_SYSTEM_FIELDS lists system columns for only four of
 * them. The nested classes hold the shared string constants that both draw on, so a renamed table
 * or column changes both places at once.
 */
namespace WelveLia.Shared.Constants;

public static class DynamicTableConstants
{
    /// <summary>
    /// A new list is built on each call, holding the seven tables in the order written.
    /// </summary>
    public static IReadOnlyList<string> GetDefaultDirectories()
    {
        return
        [
            Departments.TABLE_NAME,
            Positions.TABLE_NAME,
            Employees.TABLE_NAME,
            AutomationLevels.TABLE_NAME,
            ItSystems.TABLE_NAME,
            SystemCriticals.TABLE_NAME,
            AllocationTypes.TABLE_NAME,
        ];
    }
    
    /// <summary>
    /// Only Departments, Positions, Employees and AllocationTypes have entries. Reading
    /// AutomationLevels, ItSystems or SystemCriticals through the indexer throws
    /// KeyNotFoundException, so use TryGetValue for those. The field lists cover only the columns
    /// named here, so columns such as ICON_FIELD or DOWNTIME_FIELD are not included.
    /// </summary>
    public static Dictionary<string, string[]> TABLE_NAME_WITH_SYSTEM_FIELDS = new ()
    {
        { Departments.TABLE_NAME, [Departments.ID_FIELD, Departments.NAME_FIELD, Departments.PARENT_ID_FIELD,] },
        { Positions.TABLE_NAME, [Positions.ID_FIELD, Positions.NAME_FIELD, Positions.TYPE_FIELD, 
            Positions.COUNT_FIELD, Positions.DEPARTMENT_ID_FIELD, Positions.RATE_ID_FIELD] },
        { Employees.TABLE_NAME, [Employees.ID_FIELD, Employees.NAME_FIELD, Employees.POSITION_ID_FIELD, 
            Employees.CONTACTS_ID_FIELD, Employees.MAIL_FIELD] },
        { AllocationTypes.TABLE_NAME, [AllocationTypes.ID_FIELD, AllocationTypes.NAME_FIELD] },
    };
    
    /// <summary>
    /// Table names are the display strings, used as dictionary keys, while column keys are
    /// lower-case identifiers.
    /// </summary>
    public static class Departments
    {
        public const string TABLE_NAME = "Подразделения";
        public const string ID_FIELD = "id";
        public const string NAME_FIELD = "name";
        public const string PARENT_ID_FIELD = "parentid";
    }
    
    public static class AutomationLevels
    {
        public const string TABLE_NAME = "Уровень автоматизации";
        public const string ID_FIELD = "id";
        public const string NAME_FIELD = "name";
        public const string ICON_FIELD = "icon";
    }
    
    public static class Positions
    {
        public const string TABLE_NAME = "Должности";
        public const string ID_FIELD = "id";
        public const string NAME_FIELD = "name";
        public const string TYPE_FIELD = "type";
        public const string COUNT_FIELD = "count";
        public const string DEPARTMENT_ID_FIELD = "departmentid";
        /// <summary>
        /// The stored column key is "rate", not a name ending in id.
        /// </summary>
        public const string RATE_ID_FIELD = "rate";
    }

    public static class Employees
    {
        public const string TABLE_NAME = "Сотрудники";
        public const string ID_FIELD = "id";
        public const string NAME_FIELD = "name";
        public const string POSITION_ID_FIELD = "positionid";
        /// <summary>
        /// The stored column key is "contacts".
        /// </summary>
        public const string CONTACTS_ID_FIELD = "contacts";
        public const string MAIL_FIELD = "mail";
    }
    
    public static class ItSystems
    {
        public const string TABLE_NAME = "ИТ системы";
        public const string ID_FIELD = "id";
        public const string NAME_FIELD = "name";
    }
    
    public static class SystemCriticals
    {
        public const string TABLE_NAME = "Критичность системы";
        public const string ID_FIELD = "id";
        public const string NAME_FIELD = "name";
        public const string DOWNTIME_FIELD = "prostoy";
        public const string RECOVERY_PERIOD_FIELD = "srok_vostanovleniya";
        public const string CRITICAL_TYPE_FIELD = "tip_kritichnosti";
    }

    public static class AllocationTypes
    {
        public const string TABLE_NAME = "Типы аллокации";
        public const string ID_FIELD = "id";
        public const string NAME_FIELD = "name";
    }
}
