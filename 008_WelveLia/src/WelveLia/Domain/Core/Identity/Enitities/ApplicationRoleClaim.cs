using Microsoft.AspNetCore.Identity;

namespace WelveLia.Domain.Core.Identity.Enitities;

/// <summary>
/// Identity role claim that records who added it.
/// </summary>
public class ApplicationRoleClaim : IdentityRoleClaim<string>
{
    public string? CreatedBy { get; set; }
}
