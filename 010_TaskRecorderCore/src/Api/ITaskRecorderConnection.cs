using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.RecordingRules;
using TaskRecorder.Shared.Models.Requests;
using TaskRecorder.Shared.Models.ViewModels;

namespace TaskRecorder.Core.Api;

/// <summary>
/// REST client of the server's api/v1/task-recorder-agent actions.
/// </summary>
public interface ITaskRecorderConnection
{
    /// <summary>
    /// Body of test-heartbeat on the server at url, which need not be the configured one.
    /// </summary>
    Task<string> TestConnection(string url);
    Task<TaskRecorderUnit> RegisterTaskRecorder(RegisterRequestModel request);
    /// <summary>
    /// The token it returns is sent with every later call.
    /// </summary>
    Task<AuthResponseModel> Authorize(AuthRequestModel request);
    Task<TaskRecorderUnit> GetTaskRecorderInfo(Guid recorderId);
    Task<RecorderPolicy> GetRecorderPolicy(int recorderId);
    /// <summary>
    /// Null when the server has no settings for the recorder (204).
    /// </summary>
    Task<TaskRecorderSettings?> GetTaskRecorderSettings(int recorderId);
    Task SendHeartbeat(HeartbeatRequest request);
    Task<List<TaskRecordSeries>> GetTaskRecordSeries(int recorderId);
    Task SendTaskRecord(TaskRecord taskRecord);
    /// <summary>
    /// One form file per screenshot, named by its id.
    /// </summary>
    Task SendScreenshots(IReadOnlyDictionary<Guid, byte[]> screenshots);
    Task SendActivityEvents(List<ActivityEvent> activityEvents);
}
