namespace WelveLia.AI.Services.Identity.Dto;

/// <summary>
/// Values start at 1, so default(ListLinksSearchScope) is 0 and matches neither member.
/// </summary>
public enum ListLinksSearchScope
{
    User = 1,
    Employee = 2,
    // Search matches either the user's name or the employee's.
    UserNameOrEmployee = 3,
}
