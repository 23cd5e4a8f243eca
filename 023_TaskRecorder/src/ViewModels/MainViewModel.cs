/*
 * Hosts the top-level state of the main window. It listens on the messenger for license, network
 * and recorder changes and updates the online flag, the loading flag and the monitor name. License
 * changes pick which screen the navigation service shows. Commands open the settings screen or go
 * back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Splat;
using TaskRecorder.Services;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.ViewModels.ControlsViewModel;

namespace TaskRecorder.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The setter raises change notifications for both IsOnline and IsLoading, so bindings on
    /// IsLoading refresh whenever the online state is set.
    /// </summary>
    public bool IsOnline
    {
        get => _isOnline;
        set
        {
            _isOnline = value;
            OnPropertyChanged(nameof(IsOnline));
            OnPropertyChanged(nameof(IsLoading));
        }
    }

    private bool _isOnline;

    public INavigationService Navigation
    {
        get => _navigation;
        // Init-only, so it can only be replaced when the object is created. Otherwise the field
        // keeps the service resolved from the Splat locator.
        init
        {
            _navigation = value;
            OnPropertyChanged(nameof(Navigation));
        }
    }

    /// <summary>
    /// Stays true until the first license message arrives, because the license handler is the only
    /// code here that clears it.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string _monitorName = "";

    private readonly INavigationService _navigation = Locator.Current.GetService<INavigationService>();

    public MainViewModel()
    {
        var messenger = Locator.Current.GetService<CommunityToolkit.Mvvm.Messaging.IMessenger>();
        messenger.Register<RecorderLicenseChangedMessage>(this, RecorderStateChangeHandler);
        messenger.Register<RecorderNetworkStatusChangedMessage>(this, NetworkStatusChangeHandler);
        messenger.Register<TaskRecorderChangedMessage>(this, TaskRecorderChangedHandler);
    }

    private void TaskRecorderChangedHandler(object recipient, TaskRecorderChangedMessage message) => MonitorName = message.Value.Name;

    private void NetworkStatusChangeHandler(object recipient, RecorderNetworkStatusChangedMessage message) => IsOnline = message.Value;

    private void RecorderStateChangeHandler(object recipient, RecorderLicenseChangedMessage message)
    {
        // Loading ends on any license message, even a state that causes no navigation.
        IsLoading = false;
        var newState = message.Value;
        switch (newState)
        {
            // These four states show the info screen, passing the state along so InfoViewModel can
            // pick its texts.
            case LicenseState.LicenseDeactivated:
            case LicenseState.WaitActivation:
            case LicenseState.OnlyDarkLicense:
            case LicenseState.ConnectionError:
            {
                Navigation.NavigateTo<InfoViewModel, LicenseState>(message.Value);
                break;
            }
            // These two states go to the task list. Any license state not listed leaves the
            // current screen.
            case LicenseState.NotInitialized:
            case LicenseState.LicenseRestrictOnlyDark:
            {
                Navigation.NavigateTo<TaskListViewModel>();
                break;
            }
        }
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        Navigation.NavigateTo<SettingsViewModel>();
    }

    [RelayCommand]
    private void NavigateToTasksList()
    {
        // Returns to whatever screen was shown before, not explicitly to the task list.
        Navigation.GoBack();
    }
}
