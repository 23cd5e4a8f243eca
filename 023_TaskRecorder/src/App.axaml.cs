using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Splat;
using TaskRecorder.Core.Services;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.ViewModels;
using TaskRecorder.Views;
using TaskRecorder.Views.LinuxCustom;

namespace TaskRecorder;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Bootstrapper.Register(Locator.CurrentMutable);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = Avalonia.Controls.ShutdownMode.OnExplicitShutdown;
            desktop.MainWindow = new MainWindow { DataContext = new MainViewModel() };
            desktop.MainWindow.Closed += (_, _) => desktop.Shutdown();
            desktop.MainWindow.Show();
            // On Linux the tray icon is a small window of its own.
            if (OperatingSystem.IsLinux()) new TrayFakeWindow().Show();
        }

        Locator.Current.GetService<ISignalRService>()!.InitConnection();
        _ = Locator.Current.GetService<IGlobalRecorder>()!.InitializeRecorderAsync();
        base.OnFrameworkInitializationCompleted();
    }
}
