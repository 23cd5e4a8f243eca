namespace WelveLia.ViewModels.Paginator;

public class UserGetDto
{
    /// <summary> Unique identity of the user. </summary>
    public string? Id { get; set; }

    /// <summary> User name. </summary>
    public string? UserName { get; set; }

    /// <summary> Full username. </summary>
    public string? DisplayName { get; set; }

    /// <summary> User email. </summary>
    public string? Email { get; set; }

    /// <summary> Is user ad account? </summary>
    public bool IsAd { get; set; }

    /// <summary> User ad directory. </summary>
    public string? AdDirectory { get; set; }

    /// <summary> User ad identity. </summary>
    public string? AdId { get; set; }

    /// <summary> Is user inactive? </summary>
    public bool Inactive { get; set; }

    /// <summary> Date create user. </summary>
    public DateTime? DateCreated { get; set; }

    /// <summary> Date update user. </summary>
    public DateTime? DateModified { get; set; }

    /// <summary> User name who done update. </summary>
    public string? ModifiedBy { get; set; }

    public string? LicenseType { get; set; }

    /// <summary>
    /// This has three states: true, false, or null when nothing was set.
    /// </summary>
    public bool? IsConcurrentLicense { get; set; }

    /// <summary>
    /// Groups are carried as one string, not as a collection like AdminRoles.
    /// </summary>
    public string? UserGroups { get; set; }

    /// <summary>
    /// This starts empty, so it is never null unless a caller assigns null.
    /// </summary>
    public IEnumerable<string> AdminRoles { get; set; } = Array.Empty<string>();
}
