/*
 * Manages task recorders: filtered listing, details, versions, departments and positions. It
 * caches heartbeats and later puts them from the cache. It links recorders to each other and to
 * OHS departments, positions and employees, runs batch updates, and removes, restores or hides
 * recorders.
 */
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.Services.TaskMining.Interfaces;

public interface ITaskRecorderService
{
    /// <summary>
    /// Pairs with CacheRecorderHeartbeat, which takes one heartbeat request; this method takes no
    /// arguments and works from the cache.
    /// </summary>
    Task PutRecordersHeartbeatFromCache();

    /// <summary>
    /// The entity type has the same name as the WelveLia.Domain.TaskRecorder namespace, and is
    /// written qualified throughout.
    /// </summary>
    Task<TaskRecorderListResult<Domain.TaskRecorder.Entities.TaskRecorder>> GetRecorders(UserDto user, TaskRecorderFilter? filter = null, CancellationToken ct = default);

    /// <summary>
    /// Returns a map from recorder id to a long event volume, which allows counts beyond int range.
    /// </summary>
    Task<Dictionary<int, long>> GetEventsVolumeByRecorderIds(
        IReadOnlyCollection<int> recorderIds,
        CancellationToken ct = default);

    Task<Domain.TaskRecorder.Entities.TaskRecorder?[]> GetHiddenRecorders();

    Task<List<string>> GetRecordersVersions();

    Task<TaskRecorderDetailsDto> GetRecorderDetails(Guid id);

    Task<Domain.TaskRecorder.Entities.TaskRecorder?> GetRecorderInfo(Guid recorderId);

    /// <summary>
    /// Takes a recorder Guid and returns int ids; recorders carry both an int Id and a Guid, as
    /// HideRecorders' result shows.
    /// </summary>
    Task<List<int>> GetRecorderLinkedIds(Guid recorderGuid);

    Task CacheRecorderHeartbeat(TaskRecorderHeartbeatRequest heartbeatRequest);

    Task<Domain.TaskRecorder.Entities.TaskRecorder?> UpdateRecorder(Domain.TaskRecorder.Entities.TaskRecorder taskRecorder);

    /// <summary>
    /// Link, batch-link and unlink return the affected recorder entities, and each takes a UserId.
    /// </summary>
    Task<Domain.TaskRecorder.Entities.TaskRecorder?> LinkTaskRecorderToOhsAsync(LinkTaskRecorderToOhsRequest request,
        Guid UserId,  CancellationToken cancellationToken = default);

    Task<List<Domain.TaskRecorder.Entities.TaskRecorder>> BatchLinkTaskRecordersToOhsDepartmentAsync(LinkTaskRecordersToOhsDepartmentRequest request,
        Guid UserId,
        CancellationToken cancellationToken = default);

    Task<List<Domain.TaskRecorder.Entities.TaskRecorder>> UnlinkTaskRecordersFromOhsAsync(
        UnlinkTaskRecordersFromOhsRequest request,
        Guid UserId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// These unlink by an OHS string id for a department, position or employee;
    /// BreakRecordersLinkToOhs takes the same three ids as optional arguments in one call.
    /// </summary>
    Task UnlinkRecordersFromOhsDepartmentByIdAsync(string departmentId, Guid UserId);
    Task UnlinkRecordersFromOhsPositionByIdAsync(string positionId, Guid UserId);
    Task UnlinkRecordersFromOhsEmployeeByIdAsync(string employeeId, Guid UserId);

    Task BreakRecordersLinkToOhs(Guid UserId, string? departmentId = null, string? positionId = null, string? employeeId = null);

    /// <summary>
    /// Each OHS update takes the new id and value plus an optional oldId, so a change to the id
    /// itself can be passed.
    /// </summary>
    Task UpdateRecordersOhsDepartmentAsync(string departmentId, string departmentValue, Guid UserId, string? oldId = null);

    Task UpdateRecordersOhsPositionAsync(string positionId, string positionValue, Guid UserId, string? oldId = null);

    Task UpdateRecordersOhsEmployeeAsync(string employeeId, string employeeValue, Guid UserId, string? oldId = null);

    /// <summary>
    /// Preview and submit are separate: the preview returns an AutolinkOhsPreviewResult, and submit
    /// takes a list of link requests.
    /// </summary>
    Task<AutolinkOhsPreviewResult> AutolinkOhsRecordersGetPreview(CancellationToken cancellationToken = default);

    Task AutolinkOhsRecordersSubmit(List<LinkTaskRecorderToOhsRequest> linkModels, Guid userId, CancellationToken cancellationToken = default);

    Task<List<Domain.TaskRecorder.Entities.TaskRecorder>> BatchUpdateRecorders(BatchUpdateTaskRecordersInput input);

    Task<List<int>> GetLinkedIds(List<int> recordersIds);
    
    Task RemoveTaskRecorders(int[] recorderIds);

    Task RestoreTaskRecorders(int[] recorderIds);

    /// <summary>
    /// Hides (soft-deletes) the recorders and returns those newly hidden, keyed by id.
    /// </summary>
    Task<Dictionary<int, (int Id, Guid Guid)>> HideRecorders(int[] recorderIds);

    /// <summary>
    /// Sets the recorders' last ping (LastSeen) to now, hidden ones included.
    /// </summary>
    Task AddOrUpdateLastPingDateAsync(int[] recorderIds);

    /// <summary>
    /// Linking uses int ids on both sides, while UnlinkTaskRecorder and GetBaseTaskRecorderId take
    /// a Guid.
    /// </summary>
    Task LinkTaskRecorder(int recorderId, int linkToRecorderId);

    Task UnlinkTaskRecorder(Guid recorderId);

    Task<Guid?> GetBaseTaskRecorderId(Guid recorderGuid);
    Task<List<string>> GetDepartments(UserDto user);
    Task<List<string>> GetPositions();
    Task<List<string>> GetVersions();
}
