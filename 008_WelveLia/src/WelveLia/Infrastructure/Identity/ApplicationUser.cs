// The stored schema keeps these text columns nullable (a new account has no token, object id or avatar).
#nullable disable
using WelveLia.Domain.Common.Attributes;
using Microsoft.AspNetCore.Identity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Infrastructure.Identity;

/// <summary>
/// Identity user extended with profile, refresh-token and activity fields.
/// </summary>
public class ApplicationUser : IdentityUser
{
    public bool IsActive { get; set; }
    public string RefreshToken { get; set; }
    public DateTime RefreshTokenExpiryTime { get; set; }
    public string ObjectId { get; set; }
    [MaxLength(100)]
    public string DisplayName { get; set; }
    public string AvatarUrl { get; set; }
    public string PreferredLanguage { get; set; }

    public DateTime? LastEmailRequestTime { get; set; }
    [NotAuditable]
    public DateTime? LastLoginDate { get; set; }

    /// <summary>
    /// Overridden only to carry NotAuditable; get and set pass straight through to the Identity
    /// base value.
    /// </summary>
    [NotAuditable]
    public override string ConcurrencyStamp { get => base.ConcurrencyStamp; set => base.ConcurrencyStamp = value; }

    public DateTime? DateCreated { get; set; }
    public bool Inactive { get; set; }

    /// <summary>
    /// Not mapped, so it is never stored and holds only what is set in memory.
    /// </summary>
    [NotMapped]
    public DateTime? BlockedUntil { get; set; }

    public ApplicationUser(string userName) : base(userName)
    {
    }

    /// <summary>DisplayName, or the user name when it is empty.</summary>
    public string GetDisplayName() => string.IsNullOrEmpty(DisplayName) ? UserName : DisplayName;

    public ApplicationUser()
    {
    }
}
