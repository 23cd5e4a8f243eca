using System.Diagnostics;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.VisualElement;

namespace TaskRecorder.Shared.Contracts;

public interface ISystemProcessService
{
    IEnumerable<Process> EnumerateProcesses(string userName);
    Process? GetParent(Process process);
    string? GetProcessOwner(int processId);
}

public interface ISystemUserService
{
    bool GetIsAdministrator();
    string? GetCurrentUserName();
    string? GetRawCurrentUserName();
    void FindSessionProcessUsers(ref Dictionary<string, List<Process>> processUsers, ref Process[] processes);
}

public interface IElementPicker
{
    Task<VisualElementData?> PickElementAsync(ElementPickOptions options, CancellationToken cancellationToken = default);
}

/// <summary>
/// The recorder engine the views drive.
/// </summary>
public interface IGlobalRecorder
{
    TaskRecorderUnit? TaskRecorderUnit { get; }
    bool IsTaskRecordPaused { get; }
    event Action<SendRecordStat?> UploadStatusUpdated;
    Task InitializeRecorderAsync();
    Task UpdateRecorderState(TaskRecorderUnit? taskRecorderUnit);
    Task StartTaskRecord(int taskRecordSeriesId, Guid synchronisationId);
    Task PauseTaskRecord();
    Task StopTaskRecord();
    Task StopDarkRecording();
}
