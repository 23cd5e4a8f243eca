/*
 * A contract for entities that record user shares, including sharing to oneself as owner.
 */
namespace WelveLia.Domain.Common.Entities.Share;

public interface IShareToUser
{
    bool HasShares();
    void ShareTo(string sharedBy, string sharedTo, Shared.Enums.AccessRole role);
    
    void ShareSelfAsOwner(string selfId);
}
