/*
 * Drives the screen shown while a task is being recorded. Pause and stop commands act on the local
 * global recorder first and then tell linked recorders through the SignalR service. Messenger
 * notifications about recording state keep the pause flag in sync and move to the finished screen
 * when recording ends. The minimize command narrows and shifts the desktop main window.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Splat;
using TaskRecorder.Core.Services;
using TaskRecorder.Services;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.ViewModels.Base;

namespace TaskRecorder.ViewModels.ControlsViewModel;

public partial class RecordingViewModel : ViewModelBase, IParameterReceiver<string>, IEnableLogger
{
    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private bool _isMinimizeWindow;

    [ObservableProperty]
    private string _recordingTaskName;

    private readonly IGlobalRecorder _recorder = Locator.Current.GetService<IGlobalRecorder>();

    private readonly INavigationService _navigation = Locator.Current.GetService<INavigationService>();

    private readonly ISignalRService _signalRService = Locator.Current.GetService<ISignalRService>();

    public RecordingViewModel()
    {
        var messenger = Locator.Current.GetService<IMessenger>();
        // Registering this instance as recipient ties message delivery to this view model for
        // every RecordingStateChangeMessage.
        messenger.Register<RecordingStateChangeMessage>(this, ChangeRecorderStateHandler);
    }

    private void ChangeRecorderStateHandler(object recipient, RecordingStateChangeMessage message)
    {
        var state = message.Value;
        switch (state)
        {
            case RecordingState.Started:
                // Reads the pause flag back from the recorder instead of assuming a value, so the
                // flag matches the real state on start. States not listed are ignored.
                IsPaused = _recorder.IsTaskRecordPaused;
                break;
            case RecordingState.Ended:
            // Both a normal end and a connection break open the finished screen with true. That
            // makes it show the waiting-for-other-recorder text.
            case RecordingState.InterruptedConnectionError:
            {
                _navigation.NavigateTo<RecordingFinishedViewModel, bool>(true);
                break;
            }
        }
    }

    public void ReceiveParameter(string parameter)
    {
        RecordingTaskName = parameter;
    }

    [RelayCommand]
    private async Task PauseRecord()
    {
        // The local pause runs before the linked call. A failed notification is only logged, so
        // the local pause still takes effect.
        await _recorder.PauseTaskRecord();
        try
        {
            // A missing recorder unit is thrown on purpose so that it goes through the same
            // logging path as a SignalR failure.
            if(_recorder.TaskRecorderUnit is null) throw new Exception("TaskRecorderUnit not initialized");
            await _signalRService.PauseRecordingOnLinked(_recorder.TaskRecorderUnit.GuidIdentifier);
        }
        catch (Exception e)
        {
            this.Log().Error(e, "Error when calling {0}", nameof(_signalRService.PauseRecordingOnLinked));
        }

        // Taken from the recorder after both calls, not toggled.
        IsPaused = _recorder.IsTaskRecordPaused;
    }

    [RelayCommand]
    private async Task StopRecord()
    {
        await _recorder.StopTaskRecord();
        try
        {
            if(_recorder.TaskRecorderUnit is null) throw new Exception("TaskRecorderUnit not initialized");
            await _signalRService.StopRecordingOnLinked(_recorder.TaskRecorderUnit.GuidIdentifier);
        }
        catch (Exception e)
        {
            this.Log().Error(e, "Error when calling {0}", nameof(_signalRService.StopRecordingOnLinked));
        }

        // SaveRecord calls StopTaskRecord again on the recorder. It then sends the save
        // confirmation to linked recorders and opens the finished screen without a parameter.
        IsPaused = false;
        await SaveRecord();
    }

    private async Task SaveRecord()
    {
        await _recorder.StopTaskRecord();
        try
        {
            if(_recorder.TaskRecorderUnit is null) throw new Exception("TaskRecorderUnit not initialized");
            await _signalRService.ConfirmSaveTaskRecordOnLinked(_recorder.TaskRecorderUnit.GuidIdentifier);
        }
        catch (Exception e)
        {
            this.Log().Error(e, "Error when calling {0}", nameof(_signalRService.ConfirmSaveTaskRecordOnLinked));
        }

        _navigation.NavigateTo<RecordingFinishedViewModel>();
    }

    [RelayCommand]
    private void MinimizeWindow()
    {
        // The flag is flipped before the lifetime and window checks. Without a desktop lifetime or
        // main window, the flag changes but the window does not.
        IsMinimizeWindow = !IsMinimizeWindow;
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        var window = desktop.MainWindow;
        if (window is null)
            return;

        if (IsMinimizeWindow)
        {
            // Shrinks to 130 wide and moves 400 px right. For example, X=100 becomes X=500.
            // Restoring to 450 wide moves it 400 px back left.
            window.Width = 130;
            var x = window.Position.X + 400;
            var y = window.Position.Y;
            window.Position = new Avalonia.PixelPoint(x, y);
        }
        else
        {
            // Width 450 with a 400 px shift back reverses the minimize step, so X=500 returns to
            // X=100.
            window.Width = 450;
            window.Position = new Avalonia.PixelPoint(window.Position.X - 400, window.Position.Y);
        }
    }
}
