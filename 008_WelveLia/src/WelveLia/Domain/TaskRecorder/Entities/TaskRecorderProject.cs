/*
 * Persisted task recorder project: a named container for logs, actions, nodes, audit entries,
 * record series, universal recorders with their processes and logs, plus search settings, an
 * action catalog data set and the maps it was exported to. As an IResourceRequest it exposes its
 * Guid Id as a resource id string. Sharing works as on the series entity: ShareTo appends share
 * rows, ShareSelfAsOwner gives the caller Writer and Creator, and CreateNewRequest builds an
 * unattached access request. Every collection starts empty, so callers can add to it without a
 * null check.
 */
using WelveLia.Domain.Common.Entities;
using WelveLia.Domain.Common.Entities.Share;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.TaskRecorder.Entities.Share;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Shared.Enums;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.TaskRecorder.Entities;

public class TaskRecorderProject : AuditableEntity, 
    IResourceRequest, 
    IShareable<TaskRecorderProjectShare, TaskRecorderProjectAccessRequest>, 
    IShareToUser
{
    /// <summary>
    /// TaskRecorderProject Guid Id
    /// </summary>
    [Key]
    public Guid Id { get; set; }

    /// <summary>
    /// TaskRecorderProject name
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// TaskRecorderProject PsuFactor
    /// </summary>
    public int? PsuFactor { get; set; }

    /// <summary>
    /// Flag to determine if TaskRecorderProject is archived.
    /// </summary>
    public bool IsArchived { get; set; }

    /// <summary>
    /// The Identifier of the exported TaskRecordProject
    /// </summary>
    public Guid? SourceProjectId { get; set; }

    /// <summary>
    /// The BranchId of the exported TaskRecordProject
    /// </summary>
    public Guid? SourceProjectBranchId { get; set; }

    /// <summary>
    /// User markup type
    /// </summary>
    public MarkupType MarkupType { get; set; }

    public List<TaskRecorderProjectLog> Logs { get; set; } = [];

    public List<TaskRecorderProjectAction> Actions { get; set; } = [];

    public List<TaskRecorderProjectLogNode> Nodes { get; set; } = [];

    public PaginationConstraint? PaginationConstraint { get; set; }

    /// <summary>
    /// Audit entries of the project, e.g. search settings changes.
    /// </summary>
    public List<TaskRecorderProjectLogEvent> Audits { get; set; } = [];

    /// <summary>
    /// Overall project currently psuFact
    /// </summary>
    public float PsuFact { get; set; }

    public List<TaskRecordSeries> TaskRecordSeriesList { get; set; } = [];

    public List<TaskRecorder> UniversalRecorders { get; set; } = [];

    public List<UniversalRecorderProcess> UniversalRecorderProcesses { get; set; } = [];

    public List<UniversalRecorderLog> UniversalRecorderLogs { get; set; } = [];

    public string? DashboardSourceUrl { get; set; }

    /// <summary>
    /// SearchSettingsId is not nullable, while the SearchSettings navigation may still be null when
    /// it has not been set or loaded.
    /// </summary>
    public int SearchSettingsId { get; set; }

    public ProcessSearchSettings? SearchSettings { get; set; }

    public Guid? ActionCatalogId { get; set; }

    public DataSet? ActionCatalog { get; set; }

    /// <summary>
    /// Only the id is kept here; no navigation property accompanies it.
    /// </summary>
    public Guid? ActionCatalogFieldId { get; set; }

    /// <summary>
    /// Shares, AccessRequests and ExportedToMaps are init-only, so the list can be replaced only at
    /// construction, and ShareTo always adds to that same instance.
    /// </summary>
    public List<TaskRecorderProjectShare> Shares { get; init; } = [];

    public List<TaskRecorderProjectAccessRequest> AccessRequests { get; init; } = [];

    public List<Map> ExportedToMaps { get; init; } = [];

    /// <summary>
    /// Builds a request with the current Id without adding it to AccessRequests.
    /// </summary>
    public TaskRecorderProjectAccessRequest CreateNewRequest(
        string requestBy,
        string? comment = null)
    {
        return new TaskRecorderProjectAccessRequest()
        {
            TaskRecorderProjectId = Id,
            RequestedBy = requestBy,
            Comment = comment
        };
    }

    /// <summary>
    /// Guid.ToString() gives the default hyphenated 36-character form.
    /// </summary>
    public string GetResourceId() => Id.ToString();

    /// <summary>
    /// Writer and Creator are combined with a bitwise OR and granted by the user to themselves.
    /// </summary>
    public void ShareSelfAsOwner(string userId) => ShareTo(userId, userId, AccessRole.Writer | AccessRole.Creator);

    /// <summary>
    /// Appends a new share on each call, with no check for an existing share to the same user.
    /// </summary>
    public void ShareTo(string sharedBy, string sharedTo, AccessRole role)
    {
        Shares.Add(new()
        {
            TaskRecorderProjectId = Id,
            Role = role,
            SharedBy = sharedBy,
            SharedTo = sharedTo,
        });
    }
}
