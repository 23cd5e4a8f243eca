namespace WelveLia.Domain.Identity.Constants;

/// <summary>
/// Well-known property names that initial employee data sources are required to provide,
/// plus optionally any custom commonly-used names the tenant has agreed on.
/// </summary>
public static class EmployeePropertyNames
{
    /// <summary>
    /// Each value equals its member name. Data sources must supply these exact strings, so keep
    /// them unchanged.
    /// </summary>
    public const string Email = "Email";
    public const string AdObjectId = "AdObjectId";
    public const string FullName = "FullName";
    public const string Position = "Position";
    public const string Department = "Department";
}
