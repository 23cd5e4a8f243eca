/*
 * Links a user id to a favourite map; both are required.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Map;
public class UserFavoriteMap
{
    public required string UserId { get; set; }
    public required Guid MapId { get; set; }
    public Map? Map { get; set; }
}
