using TaskRecorder.Core.Services;
using TaskRecorder.Shared.Models;

namespace TaskRecorder.Services;

public class AppSettings : IAppSettings
{
    public TaskRecorderSettings Settings { get; private set; } = new();

    public void UpdateAppSettings(TaskRecorderSettings settings) => Settings = settings;
}
