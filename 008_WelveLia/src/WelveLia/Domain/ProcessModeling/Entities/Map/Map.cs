/*
 * Holds a process map's descriptive data, audit and deletion fields, and its related collections
 * such as shares, access requests, favorites, allocations and hierarchies. Sharing works through
 * ShareTo, which appends a MapShare to Shares; ShareSelfAsOwner is a shortcut for it.
 * CreateNewRequest only builds an access request and leaves storing it to the caller.
 */
using Ardalis.Specification;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Shared.Enums;
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;

namespace WelveLia.Domain.ProcessModeling.Entities.Map;

public class Map : IShareable<MapShare, MapAccessRequest>, IShareToUser
{
  public Guid Id { get; set; }
  public string? Title { get; set; }
  public string? Notation { get; set; }
  public byte Level { get; set; }
  public string? NotationVariant { get; set; }
  public string? Identifier { get; set; }

  public Guid CreatedBy { get; set; }
  public DateTime CreatedOn { get; set; }
  public DateTime? UpdatedOn { get; set; }
  public string? ReferenceName { get; set; }
  public string? ReferenceData { get; set; }
  public Guid LastModifiedBy { get; set; }
  public DateTime? LastModifiedOn { get; set; }
  public DateTime? DeletedOn { get; set; }
  public Guid? DeletedBy { get; set; }
  /// <summary>
  /// The collections are init-only and start empty: they can't be swapped after construction, but
  /// their items can be added and removed.
  /// </summary>
  public List<MapShare> Shares { get; init; } = [];
  public List<MapAccessRequest> AccessRequests { get; init; } = [];
  public List<UserFavoriteMap> FavoriteByUsers { get; init; } = [];
  public List<TaskRecorderProject> TaskRecorderProjects { get; init; } = [];
  public List<AllocationEntry> AllocationEntries { get; init; } = [];
  public decimal? AdditionalCost { get; set; }

  public AnalyticHierarchy AnalyticHierarchy { get; init; }
  public ProductHierarchy ProductHierarchy { get; init; }
  public ApprovalProcess? ApprovalProcess { get; set; }

  /// <summary>
  /// The same user is both the one sharing and the one shared with, given the Owner role.
  /// </summary>
  public void ShareSelfAsOwner(string userId) =>
    ShareTo(userId, userId, AccessRole.Owner);

  /// <summary>
  /// The map's current Id is copied into the share, so Id should be set first. There is no
  /// duplicate check, so two calls for the same user add two shares.
  /// </summary>
  public void ShareTo(string sharedBy, string sharedTo, AccessRole role)
  {
    Shares.Add(new MapShare
    {
      MapId = Id,
      Role = role,
      SharedBy = sharedBy,
      SharedTo = sharedTo
    });
  }

  /// <summary>
  /// Unlike ShareTo, the request is not added to AccessRequests; it is only returned.
  /// </summary>
  public MapAccessRequest CreateNewRequest(string requestBy, string? comment = null)
  {
    return new MapAccessRequest
    {
      MapId = Id,
      RequestedBy = requestBy,
      Comment = comment,
    };
  }
}
