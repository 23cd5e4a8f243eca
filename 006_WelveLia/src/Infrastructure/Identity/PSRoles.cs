namespace WelveLia.Infrastructure.Identity;

/// <summary>Built-in roles: seeded at start and closed to changes.</summary>
public static class PSRoles
{
    public const string Admin = "Admin";
    public const string Basic = "Basic";

    public static IReadOnlyList<string> DefaultRoles { get; } = [Admin, Basic];

    public static bool IsDefault(string roleName) => DefaultRoles.Contains(roleName);
}
