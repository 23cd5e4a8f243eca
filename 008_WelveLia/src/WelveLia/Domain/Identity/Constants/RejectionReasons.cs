namespace WelveLia.Domain.Identity.Constants;

/// <summary>
/// Canonical reason strings recorded on IdentityMapping rejection rows ("reason" column).
/// Persists verbatim in the column; query predicates compare against these exact strings.
/// </summary>
public static class RejectionReasons
{
    /// <summary>
    /// Rows keep these strings verbatim and queries compare exactly. Changing one stops matching
    /// rows written earlier.
    /// </summary>
    public const string UserRejected = "user rejected";
    public const string UserDismissed = "user dismissed";
    public const string AdminRemoved = "admin removed";
    public const string ConflictAutoResolved = "conflict auto-resolved";
}
