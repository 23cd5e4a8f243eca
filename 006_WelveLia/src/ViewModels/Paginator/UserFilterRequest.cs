/*
 * Paginator for users whose init-only flags choose which user fields the search text matches, all
 * on by default, plus license filters.
 */
namespace WelveLia.ViewModels.Paginator;

public class UserFilterRequest : BasePaginator
{
    public bool SearchByUserName { get; init; } = true;

    public bool SearchByPhoneNumber { get; init; } = true;

    public bool SearchByEmail { get; init; } = true;

    public string? ExcludeLicenseType { get; init; }

    public string? LicenseType { get; init; }
}
