/*
 * Drives the task list screen: it loads task series from the repository, keeps the list and its
 * row-based height in step with messenger updates, and lets the user copy an author's mail or
 * start recording a task. The constructor registers for series-update and recording-state
 * messages. Both a stopped-recording message and starting a task navigate to the recording view,
 * collapsing an expanded list first. A DispatcherTimer warns periodically about tasks that are not
 * fully recorded. Each row counts as 104 units of height.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TaskRecorder.Core.Services;
using TaskRecorder.Services;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Properties;
using TaskRecorder.Shared.Services;
using TextCopy;

namespace TaskRecorder.ViewModels.ControlsViewModel;

public partial class TaskListViewModel : ViewModelBase, IEnableLogger
{
    private readonly DispatcherTimer _timer;
    
    private readonly IGlobalRecorder? _recorder = Locator.Current.GetService<IGlobalRecorder>();
    private readonly INavigationService? _navigation = Locator.Current.GetService<INavigationService>();
    private readonly ISignalRService? _signalRService = Locator.Current.GetService<ISignalRService>();
    /// <summary>
    /// These two are resolved with the null-forgiving operator, so a missing registration only
    /// shows up as a null dereference on first use, already in the constructor for the repository.
    /// </summary>
    private readonly ITaskSeriesRepository _taskSeriesRepository = Locator.Current.GetService<ITaskSeriesRepository>()!;
    private readonly INotificationService _notificationService = Locator.Current.GetService<INotificationService>()!;
    
    [ObservableProperty] private bool _isExpand;
    /// <summary>
    /// Starts at one 104-unit row; UpdateHeight and ExpandAllTasks recompute it.
    /// </summary>
    [ObservableProperty] private double _height = 104;

    /// <summary>
    /// Replacing the list re-evaluates ExpandAllTasks, which is enabled only when there are more
    /// than three series.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExpandAllTasksCommand))] 
    private List<TaskRecordSeries> _tasksList = new();
    
    public TaskListViewModel()
    {
        var messenger = Locator.Current.GetService<IMessenger>();
        var configurationService = Locator.Current.GetService<IConfigurationService>();
        
        // Both handlers are registered with this instance as recipient.
        messenger!.Register<TaskRecordSeriesUpdateMessage>(this, UpdateTaskSeriesListHandler);
        messenger.Register<RecordingStateChangeMessage>(this, ChangeRecorderStateHandler);

        TasksList = _taskSeriesRepository!.GetTaskSeriesList();
        UpdateHeight();

        TimeSpan timeSpan;
        // A setting of 30 gives a 30-minute interval; a missing or non-integer value falls back to
        // two hours.
        if (configurationService!.HasValue("notificationDelay") && int.TryParse(configurationService!.GetValueOrNull("notificationDelay"), out int minutes))
        {
            timeSpan = TimeSpan.FromMinutes(minutes);
        }
        else
        {
            timeSpan = TimeSpan.FromHours(2);
        }         
        
        _timer = new DispatcherTimer
        {
            Interval = timeSpan
        };
        _timer.Tick += CheckUnrecordedTasks;
        _timer.Start();
    }
    
    private void ChangeRecorderStateHandler(object recipient, RecordingStateChangeMessage message)
    {
        // Only the Stopped state is handled; the title falls back to Undefined when the message
        // has no series id or the repository does not find the series.
        if (message.Value == RecordingState.Stopped)
        {
            if (IsExpand) ExpandAllTasks();
            
            var title = "Undefined";
            if (message.SeriesId.HasValue)
            {
                var series = _taskSeriesRepository.GetTaskSeriesById(message.SeriesId.Value);
                if (series != null) title = series.Title;
            }
            _navigation!.NavigateTo<RecordingViewModel, string>(title);
        }
    }
    
    private void CheckUnrecordedTasks(object? sender, EventArgs e)
    {
        // The warning is skipped only when the unit reports a flag and either light recording is
        // disabled or every series has SeriesCount equal to SeriesRecordsCount; a null unit or
        // flag makes the pattern fail, and the warning is shown.
        if (_recorder.TaskRecorderUnit?.IsLightRecorderLicensedAndEnabled is bool isLightRecorderEnabled)
        {
            if (!isLightRecorderEnabled || TasksList != null && TasksList.All(x => x.SeriesCount == x.SeriesRecordsCount))
                return;
        }

        // The notification is shown through the UI dispatcher.
        Dispatcher.UIThread.Invoke(() =>
        {
            _notificationService.ShowNotification(Resources.UnrecordedTasksExists,
                RecorderNotificationType.Warning);
        });
    }

    private void UpdateHeight()
    {
        if (TasksList == null) return;

        // Collapsed height caps at three rows: 3 or 10 series both give 312, and an empty list
        // still reserves one row of 104.
        if (TasksList.Count > 3)
        {
            Height = 104 * 3;
        }
        else
        {
            Height = (TasksList.Count > 0 ? TasksList.Count : 1) * 104;
        }
    }
    
    private void UpdateTaskSeriesListHandler(object recipient, TaskRecordSeriesUpdateMessage message)
    {
        // The list swap and optional notification run synchronously on the UI thread, so
        // UpdateHeight afterwards already sees the new list.
        Dispatcher.UIThread.Invoke(() =>
        {
            TasksList = message.Value.Series;

            if (message.Value.ShowNotification)
            {
                _notificationService.ShowNotification(Resources.Task_List_Changed,
                    RecorderNotificationType.Warning);
            }
        });

        UpdateHeight();
    }
    
    [RelayCommand]
    private void CopyAuthorMail(TaskRecordSeries task)
    {
        // Nothing is copied when the mail is null or empty.
        if (!string.IsNullOrEmpty(task.AutorMail))
        {
            var clipboard = new Clipboard();
            clipboard.SetText(task.AutorMail);
        }
    }

    [RelayCommand]
    private async Task StartRecord(TaskRecordSeries task)
    {
        // One sync id ties the local recording to the linked recording started over SignalR.
        var syncId = Guid.NewGuid();
        // The local start is not guarded; only the SignalR call below is, so navigation still
        // happens if that call fails.
        await _recorder.StartTaskRecord(task.Id, syncId);

        try
        {
            if (_recorder.TaskRecorderUnit == null) throw new Exception("TaskRecorderUnit not initialized");

            await _signalRService!.StartRecordingOnLinked(_recorder.TaskRecorderUnit.GuidIdentifier, task.Id, syncId);
        }
        catch (Exception e)
        {
            this.Log().Error(e, "Error when calling {0}", "StartRecordingOnLinked");
        }

        // ExpandAllTasks toggles, so calling it while expanded collapses to three rows before
        // leaving.
        if (IsExpand)
            ExpandAllTasks();
        
        _navigation!.NavigateTo<RecordingViewModel, string>(task.Title);
    }

    private bool CanExpandAll => TasksList is { Count: > 3 };

    [RelayCommand(CanExecute = nameof(CanExpandAll))]
    private void ExpandAllTasks()
    {
        if (!IsExpand)
        {
            // 104 per series capped at 1024: 5 series give 520, 12 give 1248, which is capped to
            // 1024, and a null list gives 104.
            int expandedValue = (TasksList?.Count * 104) ?? 104;
            int maxValue = 1024;

            if (expandedValue < maxValue)
            {
                Height = expandedValue;
            }
            else
            {
                Height = maxValue;
            }
        }
        else
        {
            // Collapsing always returns to three rows, 312.
            Height = 104 * 3;
        }

        // IsExpand flips after Height is set, so it records the state just applied.
        IsExpand = !IsExpand;
    }
}
