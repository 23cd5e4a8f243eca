/*
 * Maps a department query value: blank gives null, the none token selects NO_DEPARTMENT, and
 * anything else passes through unchanged.
 */
namespace WelveLia.TaskMining.Read;

public static class DepartmentFilter
{
    public const string NoneToken = "__none__";
    public const string NoDepartment = "NO_DEPARTMENT";

    public static string? Resolve(string? department) =>
        string.IsNullOrWhiteSpace(department) ? null :
        department == NoneToken ? NoDepartment :
        department;
}
