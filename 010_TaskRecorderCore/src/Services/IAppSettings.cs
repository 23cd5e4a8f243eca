using TaskRecorder.Shared.Models;

namespace TaskRecorder.Core.Services;

/// <summary>
/// The recorder's settings as the server last pushed them.
/// </summary>
public interface IAppSettings
{
    void UpdateAppSettings(TaskRecorderSettings settings);
}
