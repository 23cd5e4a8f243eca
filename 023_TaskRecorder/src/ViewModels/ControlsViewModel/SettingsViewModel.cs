/*
 * Backs the settings screen by resolving its services from the Splat locator, showing the recorder
 * unit name and configured instance URL, and offering commands to test, save or cancel a URL
 * change and to copy or open the log folder. Saving does work only when the edited URL differs
 * from the last saved one. It then writes the URL, reloads it in the configuration service, clears
 * local data and reinitializes the recorder and SignalR service, in that order. IsLoading stays
 * true for that whole sequence. Saving an unchanged URL just navigates to the task list.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Splat;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TaskRecorder.Core.Api;
using TaskRecorder.Core.Services;
using TaskRecorder.Services;
using TaskRecorder.Shared.Constants;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Helpers;
using TaskRecorder.Shared.Properties;
using TextCopy;
using Clipboard = TextCopy.Clipboard;


namespace TaskRecorder.ViewModels.ControlsViewModel;

public partial class SettingsViewModel : ViewModelBase, IEnableLogger
{
    /// <summary>
    /// Each service is resolved once per instance and is null if not registered; later code
    /// dereferences several of them with the null-forgiving operator.
    /// </summary>
    private readonly INavigationService? _navigation = Locator.Current.GetService<INavigationService>();
    private readonly IConfigurationService? _configurationService = Locator.Current.GetService<IConfigurationService>();
    private readonly ISignalRService? _signalRService = Locator.Current.GetService<ISignalRService>();
    private readonly ITaskRecorderConnection? _taskRecorderConnection = Locator.Current.GetService<ITaskRecorderConnection>();
    private readonly IGlobalRecorder? _recorder = Locator.Current.GetService<IGlobalRecorder>();
    private readonly IDataService? _dataService = Locator.Current.GetService<IDataService>();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _monitorName = string.Empty;
    [ObservableProperty] private bool _globalFileConfigIsWritable;
    /// <summary>
    /// Changing the URL re-evaluates both the save and test commands, which are enabled only while
    /// it is non-empty.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveSettingsCommand))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand))]
    private string? _connectionUrl = "";

    /// <summary>
    /// Holds the URL last loaded or saved; SaveSettings compares against it to decide whether
    /// anything must be persisted and reinitialized.
    /// </summary>
    private string? _originalUrl;

    [ObservableProperty]
    private string _logPath = "";

    public SettingsViewModel()
    {
        // Writes the backing field directly, so no change notification fires; the value is null if
        // the recorder or its unit is missing.
        _monitorName = _recorder?.TaskRecorderUnit?.Name!;
        _originalUrl = _configurationService?.InstanceUrl;
        ConnectionUrl = _originalUrl;
        // File.Exists returns false for a missing file or a null path, so a config file that does
        // not exist yet counts as writable, and so does a missing configuration service.
        GlobalFileConfigIsWritable = !System.IO.File.Exists(_configurationService?.GlobalConfigPath) || IsWriteable(_configurationService?.GlobalConfigPath);

        // LogPath stays empty when the log folder is absent, which disables the copy and open
        // commands.
        if (System.IO.Directory.Exists(TaskRecorderPaths.Logs))
        {
            LogPath = TaskRecorderPaths.Logs;
        }
    }

    private bool CanTestConnection => !string.IsNullOrEmpty(ConnectionUrl);

    [RelayCommand(CanExecute = nameof(CanTestConnection))]
    private async Task TestConnection()
    {
        if (ConnectionUrl != null)
        {
            try
            {
                var responseJson = await _taskRecorderConnection!.TestConnection(ConnectionUrl);

                // Success is a substring match on this exact compact JSON fragment; any other
                // text, including the same value with extra whitespace, is reported as a failure.
                if (responseJson.Contains(@"{""testConnection"":true}"))
                {
                    await ShowMessage(Resources.ConnectionTest, Resources.ConnectionSuccessful);
                }
                else
                {
                    await ShowMessage(Resources.ConnectionTest, Resources.ConnectionFailed);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the connection test are logged and shown as the same failed
                // message rather than propagated.
                this.Log().Error(ex, ex.Message);
                await ShowMessage(Resources.ConnectionTest, Resources.ConnectionFailed);
            }
        }
    }

    private async Task ShowMessage(string title, string message)
    {
        var messageBox = MessageBoxManager
            .GetMessageBoxStandard(title, message, ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None);

        await messageBox.ShowAsync();
    }

    private bool CanCopyLogPath => !string.IsNullOrEmpty(LogPath);

    [RelayCommand(CanExecute = nameof(CanCopyLogPath))]
    private void CopyLogPath()
    {
        var clipboard = new Clipboard();
        clipboard.SetText(LogPath);
    }

    private bool CanOpenLogDirectory => !string.IsNullOrEmpty(LogPath);

    [RelayCommand(CanExecute = nameof(CanOpenLogDirectory))]
    private async Task OpenLogDirectory()
    {
        if (string.IsNullOrEmpty(LogPath)) return;

        try
        {
            // Получаем TopLevel для использования Launcher
            var topLevel = TopLevel.GetTopLevel(
                (Avalonia.Application.Current?.ApplicationLifetime
                    as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow);

            // TopLevel is null when the app has no classic desktop lifetime or no main window, and
            // then nothing is opened.
            if (topLevel != null)
            {
                // Используем Launcher с URI для директории.
                // Avalonia Launcher поддерживает это для открытия файлового менеджера.
                string directoryUri = $"file://{LogPath}";

                var directoryUriParsed = new Uri(directoryUri);

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await topLevel.Launcher.LaunchUriAsync(directoryUriParsed);

                    // After the launch, navigation goes back one step and then to
                    // SettingsViewModel again, with a one-millisecond blocking pause on the UI
                    // thread between the two calls.
                    _navigation!.GoBack();
                    Thread.Sleep(1);
                    _navigation.NavigateTo<SettingsViewModel>();
                });
            }
        }
        catch (Exception ex)
        {
            // Failures go only to the console, not to the app log, and the user sees no message.
            Console.WriteLine(@"Не удалось открыть папку: " + ex.Message);
        }
    }

    private bool CanSaveSettings => !string.IsNullOrEmpty(ConnectionUrl);

    [RelayCommand(CanExecute = nameof(CanSaveSettings))]
    private async Task SaveSettings()
    {
        // Uses plain string equality, so any difference in case or a trailing slash counts as a
        // change.
        if (ConnectionUrl != _originalUrl)
        {
            IsLoading = true;
            this.Log().Info("URL Changed from " + _originalUrl + " to " + ConnectionUrl);

            try
            {
                // The baseline is updated before writing, so if a later step throws, saving the
                // same URL again is treated as unchanged and navigates away instead of retrying.
                _originalUrl = ConnectionUrl;

                if (GlobalFileConfigIsWritable)
                {
                    // When the global config is writable, the URL overwrites config.txt in the
                    // process working directory.
                    await using StreamWriter outputFile = new StreamWriter(System.IO.Path.Combine(Environment.CurrentDirectory, @"config.txt"));

                    await outputFile.WriteAsync(ConnectionUrl);
                }
                else
                {
                    // Otherwise the URL is stored under the instance URL key in the non-global
                    // settings file, with an empty string in place of null.
                    _configurationService!.SetValue(_configurationService.InstanceUrlSettingKey, _originalUrl ?? "", isGlobalFile: false);
                }

                // The URL is reloaded first, then local data is cleared, then the recorder and the
                // SignalR connection are reinitialized; the last two steps are skipped when no
                // recorder is registered.
                _configurationService!.ReloadInstanceUrl();
                await _dataService!.CleanAllLocalData();

                if (_recorder != null)
                {
                    await _recorder.InitializeRecorderAsync();
                    await _signalRService!.Reinitialize();
                    this.Log().Info("Recorder reinitialized for url: " + ConnectionUrl);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, without the exception object, and the user is not
                // told; the finally block resets IsLoading either way.
                this.Log().Error(ex.Message);
            }
            finally
            {
                  IsLoading = false;
            }
        }
        else
        {
            _navigation!.NavigateTo<TaskListViewModel>();
            await Task.CompletedTask;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        _navigation!.GoBack();
    }

    private bool IsWriteable(string filePath)
    {
        // Used only when the global config file already exists.
        return FileHelper.CanWriteToFile(filePath);
    }
}
