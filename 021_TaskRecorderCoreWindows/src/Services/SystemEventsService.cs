/*
 * Forwards Windows power-mode changes to the global recorder. On suspend it stops dark recording,
 * and on resume it refreshes the recorder state. Both actions run on the Avalonia UI thread. The
 * recorder is resolved from the service locator when the object is created, so it must be
 * registered before this service is built.
 */
using Avalonia.Threading;
using Microsoft.Win32;

namespace TaskRecorder.Core.Windows.Services;

[SupportedOSPlatform("windows")]
public sealed class SystemEventsService : ISystemEventsService, IEnableLogger
{
    private readonly IGlobalRecorder recorder = Locator.Current.GetService<IGlobalRecorder>();

    public void RegisterSystemEvents()
    {
        // Подписка на SystemEvents выполняется в потоке событий SystemEvents
        SystemEvents.InvokeOnEventsThread(new Action(() =>
        {
            // Attached only when RegisterSystemEvents is called. UnregisterSystemEvents detaches
            // the same handler.
            SystemEvents.PowerModeChanged += SystemEventsOnPowerModeChanged;
        }));
    }

    public void UnregisterSystemEvents()
    {
        SystemEvents.PowerModeChanged -= SystemEventsOnPowerModeChanged;   
    }

    private void SystemEventsOnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            case PowerModes.Suspend:
                // The task is discarded, so the SystemEvents thread does not wait for the recorder
                // to finish.
                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    this.Log().Info("System suspending");
                    await recorder.StopDarkRecording();
                    this.Log().Info("System suspended");
                });
                break;

            case PowerModes.Resume:
                _ = Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    this.Log().Info("System resuming");
                    // Passes null as the argument to UpdateRecorderState after the system resumes.
                    await recorder.UpdateRecorderState(null);
                    this.Log().Info("System resumed");
                });
                break;
        }
    }
}
