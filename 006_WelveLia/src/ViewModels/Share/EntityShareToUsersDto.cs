using WelveLia.Shared.Enums;

namespace WelveLia.ViewModels.Share
{
    /// <summary>
    /// Entity share info shared to specified users
    /// </summary>
    /// <param name="Role">Which role will be used to entity share</param>
    /// <param name="UserIds">Users identifiers</param>
    public record class EntityShareToUsersDto(AccessRole Role, params string[] UserIds) 
        : ShareUpdateDto(Role);
}
