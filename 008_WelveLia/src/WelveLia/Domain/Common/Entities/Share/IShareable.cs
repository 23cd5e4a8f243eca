/*
 * A generic shareable contract that exposes share and access-request lists and a request factory,
 * and implements HasShares from the share list.
 */
namespace WelveLia.Domain.Common.Entities.Share;

public interface IShareable<TEntityShare, TEntityAccessRequest>
    : IShareToUser
    where TEntityShare : EntityShare
    where TEntityAccessRequest : EntityAccessRequest
{
    public List<TEntityShare> Shares { get; }

    public List<TEntityAccessRequest> AccessRequests { get; }

    public TEntityAccessRequest CreateNewRequest(string requestBy, string? comment = null);

    /// <summary>
    /// A null list counts as having no shares instead of throwing.
    /// </summary>
    bool IShareToUser.HasShares() => Shares is not null && Shares.Count > 0;
}
