/*
 * Data set entity: a named, shareable resource that holds fields, relationships to other data sets
 * in both directions, tags and access records. Sharing goes through ShareTo, which appends a
 * DataSetShare stamped with this data set's Id. ShareSelfAsOwner routes through ShareTo, and
 * CreateNewRequest only builds an access request for the caller to store.
 */
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Shared.Enums;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelveLia.Domain.ProcessModeling.Entities.DataSets;

public class DataSet : IResource<Guid, Guid>, IShareable<DataSetShare, DataSetAccessRequest>, IShareToUser
{
    [Key]
    public Guid Id { get; set; }

    public Guid CreatedBy { get; set; }
    [Required]
    public string Name { get; set; } = default!;

    public string? Description { get; set; }

    public int? DisplayOrder { get; set; }

    public bool IsAdditionalTable { get; set; }
    public bool IsTemplateTable { get; set; }

    public int? PropertyTypeId { get; set; }
    public PropertyType? PropertyType { get; set; }
    public Guid? OrgStructureId { get; set; }
    public OrganizationalStructure? OrgStructure { get; set; }

    public bool IsBusinessRoleRelatedTable { get; set; }

    /// <summary>
    /// Computed in memory and not stored: true when any child relationship links the data set to
    /// itself, with ChildDataSetId equal to ParentDataSetId. It is false when ChildRelationships is
    /// empty or not loaded.
    /// </summary>
    [NotMapped]
    public bool IsHierarchy => ChildRelationships.Any(x => x.ChildDataSetId == x.ParentDataSetId);

    public List<DataSetField> Fields { get; set; } = new();
    public List<DataSetRelationship> ChildRelationships { get; set; } = new();
    public List<DataSetRelationship> ParentRelationships { get; set; } = new();
    public List<DataSetTag> Tags { get; set; } = new();
    /// <summary>
    /// Has no setter, so shares can only be added to this list, as ShareTo does.
    /// </summary>
    public List<DataSetShare> Shares { get; } = new();
    public List<DataSetAccessRequest> AccessRequests { get; init; } = new();

    public void ShareSelfAsOwner(string userId)
    {
        ShareTo(userId, userId, AccessRole.Owner);
    }
    /// <summary>
    /// Uses the current Id, so call it after Id is assigned. Each call adds a new entry without
    /// checking for an existing share to the same user.
    /// </summary>
    public void ShareTo(string sharedBy, string sharedTo, AccessRole role)
    {
        Shares.Add(new DataSetShare
        {
            DataSetId = Id,
            Role = role,
            SharedBy = sharedBy,
            SharedTo = sharedTo
        });
    }
    /// <summary>
    /// The request is not added to AccessRequests here; the caller decides where to keep it.
    /// </summary>
    public DataSetAccessRequest CreateNewRequest(string requestBy, string? comment = null)
    {
        return new DataSetAccessRequest
        {
            DataSetId = Id,
            RequestedBy = requestBy,
            Comment = comment
        };
    }
}
