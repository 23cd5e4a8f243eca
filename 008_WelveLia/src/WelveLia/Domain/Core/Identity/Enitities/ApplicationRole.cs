using Microsoft.AspNetCore.Identity;

namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// Identity role with a description.
/// </summary>
public class ApplicationRole : IdentityRole
{
    public string? Description { get; set; }

    public ApplicationRole()
    {
    }

    public ApplicationRole(string roleName, string? description = null) : base(roleName)
    {
        Description = description;
    }
}
