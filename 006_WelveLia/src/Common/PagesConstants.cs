/*
 * Page key strings, plus GetAllKeys, which returns every public const string field through
 * reflection, so a newly added constant is included automatically.
 */
using System.Reflection;

namespace WelveLia.Common
{
    public class PagesConstants
    {
        public const string Admin = "Admin";
        public const string ProcessMap = "ProcessMap";
        public const string ProcessTools = "ProcessTools";
        public const string ProcessRegistry = "ProcessRegistry";
        public const string Allocation = "Allocation";
        public const string TaskMining = "TaskMining";
        public const string ProcessMining = "ProcessMining";
        public const string Templates = "Templates";
        public const string Directories = "Directories";

        /// <summary>
        /// IsLiteral selects const fields and skips static readonly ones. Reflection does not
        /// guarantee field order, so callers should not rely on it.
        /// </summary>
        public static IEnumerable<string> GetAllKeys() =>
            typeof(PagesConstants)
                .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(f => f.IsLiteral && !f.IsInitOnly && f.FieldType == typeof(string))
                .Select(f => (string)f.GetValue(null)!);
    }
}
