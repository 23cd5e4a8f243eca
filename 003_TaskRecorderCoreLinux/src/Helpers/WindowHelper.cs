/*
 * Shows Avalonia windows from code that may run without an Avalonia application. When no
 * application with a lifetime exists, the static constructor starts FakeApp on a background
 * thread, and _appStartEvent holds back ShowWindowAsync until that app has started. Each window is
 * created on the UI thread, and the returned task completes with a value taken from the window
 * once it closes.
 */
using System;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI.Avalonia;

namespace TaskRecorder.Core.Linux.Helpers;

public static class WindowHelper
{
    private static readonly ManualResetEventSlim _appStartEvent;

    static WindowHelper()
    {
        var app = Application.Current;
        var appWasInited = app is not null && app.ApplicationLifetime is not null;
        if (!appWasInited)
        {
            new Thread(() => AppBuilder.Configure<Fake.FakeApp>()
                                       .UsePlatformDetect()
                                       .Start(AppStart, Array.Empty<string>()))
            {
                IsBackground = true,
                Name = $"Fake Avalonia App Thread (Activities.Interactive)"
            }.Start();
        }

        // The event starts signalled when an application already existed; otherwise AppStart sets
        // it. Because AppStart belongs to this type, the app thread cannot run it until this
        // constructor has assigned the event.
        _appStartEvent = new(appWasInited);
    }

    public static Task ShowWindowAsync<T>(
        Func<T> windowFactory,
        CancellationToken cancellationToken = default)
        where T : Window =>
        ShowWindowAsync(windowFactory, (T _) => (object?)null, cancellationToken);

    internal static Task<TResult> ShowWindowAsync<TWindow, TResult>(
        Func<TWindow> windowFactory,
        Func<TWindow, TResult> resultSelector,
        CancellationToken cancellationToken = default)
        where TWindow : Window
    {
        // Blocks the calling thread until the UI thread is running; cancelling during the wait
        // throws OperationCanceledException.
        _appStartEvent.Wait(cancellationToken);

        var tcs = new TaskCompletionSource<TResult>();

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var window = windowFactory();
                // Cancellation closes the window rather than failing the task, so a cancelled call
                // still completes with resultSelector's value.
                var cancellation = cancellationToken.Register(() =>
                    Dispatcher.UIThread.Post(() => window.Close()));
                EventHandler? onClosed = null;
                onClosed = (sender, e) =>
                {
                    window.Closed -= onClosed;
                    cancellation.Dispose();
                    tcs.TrySetResult(resultSelector(window));
                };
                window.Closed += onClosed;
                window.Show();
            }
            catch (Exception exception)
            {
                tcs.TrySetException(exception);
            }
        });

        return tcs.Task;
    }

    internal static void AppStart(Application app, string[] args)
    {
        // Signalled before Run, because Run blocks this thread for the life of the app.
        _appStartEvent.Set();
        app.Run(CancellationToken.None);
    }
}
