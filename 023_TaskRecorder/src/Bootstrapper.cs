using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Splat;
using TaskRecorder.Core.Api;
using TaskRecorder.Core.Linux.Pickers;
using TaskRecorder.Core.Linux.Pickers.Factory;
using TaskRecorder.Core.Linux.Services.VirtualScreenService;
using TaskRecorder.Core.Services;
using TaskRecorder.Core.Services.Chromium;
using TaskRecorder.Core.Services.Implementation;
using TaskRecorder.Core.Services.WebHostService;
using TaskRecorder.Services;
using TaskRecorder.Shared.Constants;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Services;
using TaskRecorder.Shared.Services.VirtualScreenService;

namespace TaskRecorder;

/// <summary>
/// Registers what the view models and services resolve from Splat. With no server URL in the settings
/// the hub and the task list are the offline local versions.
/// </summary>
public static class Bootstrapper
{
    public static void Register(IMutableDependencyResolver r)
    {
        NLog.LogManager.Configuration?.Variables["logs"] = TaskRecorderPaths.Logs;
        r.RegisterConstant<ILogger>(new NLogSplatLogger());
        r.RegisterConstant<ILogManager>(new DefaultLogManager(Locator.Current));
        var configuration = new ConfigurationService();
        var offline = string.IsNullOrEmpty(configuration.InstanceUrl);
        r.RegisterConstant<IConfigurationService>(configuration);
        r.RegisterConstant<IMessenger>(WeakReferenceMessenger.Default);
        r.RegisterConstant<Func<Type, ObservableObject>>(type => (ObservableObject)Activator.CreateInstance(type)!);
        r.RegisterLazySingleton<IAppSettings>(() => new AppSettings());
        r.RegisterLazySingleton<ITaskRecorderConnection>(() => new TaskRecorderConnection());
        r.RegisterLazySingleton<ISignalRService>(() => offline ? new SignalRServiceLocalVersion() : new SignalRService());
        r.RegisterLazySingleton<ITaskSeriesRepository>(() => offline ? new TaskSeriesRepositoryLocalVersion() : new TaskSeriesRepository());
        var recorder = new GlobalRecorder();
        r.RegisterConstant<IGlobalRecorder>(recorder);
        r.RegisterConstant<IDataService>(recorder);
        r.RegisterConstant<IEventRecorder>(recorder);
        // The recorder's capture: the browser's clicks through the messaging host, and on X11 the
        // screen and the desktop's elements.
        r.RegisterLazySingleton<IWebHostMessageService>(() => new WebHostMessageSocketService());
        r.RegisterLazySingleton(() => new WebHostService());
        if (OperatingSystem.IsLinux())
        {
            r.RegisterConstant<IVirtualScreen>(new X11VirtualScreen());
            r.RegisterConstant(new LinuxVisualProvider());
            r.RegisterConstant<IElementPicker>(new LinuxDesktopElementPicker());
        }
        r.RegisterLazySingleton<INotificationService>(() => new NotificationService());
        r.RegisterLazySingleton<INavigationService>(() => new NavigationService());
    }
}
