/*
 * Paginator result carrying one page of users, empty by default, never null.
 */
namespace WelveLia.ViewModels.Paginator;

public class UsersBasePaginator : BasePaginator
{
    public IReadOnlyCollection<UserGetDto> Users { get; set; } = Array.Empty<UserGetDto>();
}
