using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.Services;
using TaskRecorder.Shared.Properties;
using TaskRecorder.Tests.RecorderCore;
using TaskRecorder.ViewModels;
using TaskRecorder.ViewModels.ControlsViewModel;
using TaskRecorder.Views;
using TaskRecorder.Views.Controls;
using Xunit;

namespace TaskRecorder.Tests.Desktop;

/// <summary>
/// Starts the app once, through its own App on the headless platform with the desktop lifetime, in a
/// temporary directory with no settings (offline).
/// </summary>
public sealed class RunningApp
{
    public IClassicDesktopStyleApplicationLifetime Desktop { get; }

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int unsetenv(string name);

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public RunningApp()
    {
        // The X11 tests may have set DISPLAY for their Xvfb; the Linux tray window would then set
        // WM_CLASS on a headless window, which has no X window. Xlib reads the native variable.
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        unsetenv("DISPLAY");
        var dir = Directory.CreateTempSubdirectory().FullName;
        Environment.CurrentDirectory = dir;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        var started = new TaskCompletionSource<IClassicDesktopStyleApplicationLifetime>();
        var thread = new Thread(() =>
        {
            var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
                .AfterSetup(b => Dispatcher.UIThread.Post(() =>
                    started.SetResult((IClassicDesktopStyleApplicationLifetime)b.Instance!.ApplicationLifetime!)));
            builder.StartWithClassicDesktopLifetime([]);
        }) { IsBackground = true };
        thread.Start();
        Desktop = started.Task.WaitAsync(TimeSpan.FromSeconds(30)).Result;
        Dispatcher.UIThread.InvokeAsync(() => { }).Wait();
        if (display is not null)
            setenv("DISPLAY", display, 1);
    }

    public Task<T> Ui<T>(Func<Task<T>> action) => Dispatcher.UIThread.InvokeAsync(action);
}

[Collection("Locator")]
public class DesktopAppTests(RunningApp app) : IClassFixture<RunningApp>
{
    [Fact]
    public async Task StartShowsTaskListThenSettingsAndBack()
    {
        var (first, settings, back, titles) = await app.Ui(async () =>
        {
            var window = (MainWindow)app.Desktop.MainWindow!;
            var vm = (MainViewModel)window.DataContext!;
            await WaitFor(() => vm.Navigation.CurrentView is TaskListViewModel);
            var list = window.GetLogicalDescendants().OfType<TaskListView>().Single();
            var titles = list.GetLogicalDescendants().OfType<TextBlock>().Where(x => x.Classes.Contains("TaskTitle")).Select(x => x.Text).ToList();
            var first = vm.Navigation.CurrentView;
            vm.NavigateToSettingsCommand.Execute(null);
            await WaitFor(() => window.GetLogicalDescendants().OfType<SettingsView>().Any());
            var settings = vm.Navigation.CurrentView;
            vm.NavigateToTasksListCommand.Execute(null);
            return (first, settings, vm.Navigation.CurrentView, titles);
        });

        Assert.IsType<TaskListViewModel>(first);
        Assert.Equal(["Task Series 1", "Task Series 2", "Task Series 3"], titles);
        Assert.IsType<SettingsViewModel>(settings);
        Assert.Same(first, back);
    }

    [Fact]
    public async Task StartingARecordShowsRecordingThenFinished()
    {
        var (name, recording, finished) = await app.Ui(async () =>
        {
            var window = (MainWindow)app.Desktop.MainWindow!;
            var vm = (MainViewModel)window.DataContext!;
            await WaitFor(() => vm.Navigation.CurrentView is TaskListViewModel);
            var list = (TaskListViewModel)vm.Navigation.CurrentView;
            await list.StartRecordCommand.ExecuteAsync(list.TasksList[0]);
            await WaitFor(() => window.GetLogicalDescendants().OfType<RecordingView>().Any());
            var recording = (RecordingViewModel)vm.Navigation.CurrentView;
            await recording.StopRecordCommand.ExecuteAsync(null);
            await WaitFor(() => window.GetLogicalDescendants().OfType<RecordingFinishedView>().Any());
            var finished = vm.Navigation.CurrentView;
            vm.Navigation.GoBack();
            vm.Navigation.GoBack();
            return (recording.RecordingTaskName, recording, finished);
        });

        Assert.Equal("Task Series 1", name);
        Assert.False(recording.IsPaused);
        Assert.IsType<RecordingFinishedViewModel>(finished);
    }

    [Fact]
    public async Task LicenseWaitingForActivationShowsInfoUntilTheRecorderIsReady()
    {
        var (title, info, list) = await app.Ui(async () =>
        {
            var window = (MainWindow)app.Desktop.MainWindow!;
            var vm = (MainViewModel)window.DataContext!;
            WeakReferenceMessenger.Default.Send(new RecorderLicenseChangedMessage(LicenseState.WaitActivation));
            await WaitFor(() => window.GetLogicalDescendants().OfType<InfoView>().Any());
            var title = window.GetLogicalDescendants().OfType<TextBlock>().Select(x => x.Text).ToList();
            var info = vm.Navigation.CurrentView;
            WeakReferenceMessenger.Default.Send(new RecorderLicenseChangedMessage(LicenseState.NotInitialized));
            return (title, info, vm.Navigation.CurrentView);
        });

        Assert.Contains(Resources.WaitActivation, title);
        Assert.IsType<InfoViewModel>(info);
        Assert.IsType<TaskListViewModel>(list);
    }

    [Theory]
    [InlineData("{\"testConnection\":true}", true)]
    [InlineData("{\"testConnection\":false}", false)]
    public async Task TestConnectionReportsTheServersAnswer(string answer, bool success)
    {
        string? path = null;
        using var server = new TestServer(async context =>
        {
            path = context.Request.Url!.AbsolutePath;
            await TestServer.Reply(context, 200, answer);
        });

        var shown = await app.Ui(async () =>
        {
            var settings = new SettingsViewModel { ConnectionUrl = server.Url };
            var run = settings.TestConnectionCommand.ExecuteAsync(null);
            Window? box = null;
            await WaitFor(() => (box = app.Desktop.Windows.FirstOrDefault(x => x is not MainWindow && x.IsVisible
                && x.GetType().Namespace!.StartsWith("MsBox"))) != null);
            // The box's texts are its view model's string properties.
            var model = box!.GetLogicalDescendants().OfType<StyledElement>().Select(x => x.DataContext).First(x => x != null)!;
            var texts = model.GetType().GetProperties().Where(x => x.PropertyType == typeof(string))
                .Select(x => x.GetValue(model) as string).ToList();
            box.Close();
            await run;
            return texts;
        });

        Assert.Equal("/api/v1/task-recorder-agent/test-heartbeat", path);
        Assert.Contains(success ? Resources.ConnectionSuccessful : Resources.ConnectionFailed, shown);
    }

    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }
}
