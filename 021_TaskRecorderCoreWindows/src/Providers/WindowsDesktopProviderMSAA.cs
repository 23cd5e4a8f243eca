/*
 * Finds the MSAA element at a screen point or builds one from a window handle. The point lookup
 * runs on a background task so that cancelling the token ends the caller's wait at once, even
 * while the MSAA call is still running.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using TaskRecorder.Core.Windows.Models;

namespace TaskRecorder.Core.Windows.Providers;

public sealed class WindowsDesktopProviderMSAA
{
    public Task<MSAAElement?> GetElementByCoordinatesAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        return GetResultSafeTimeoutAsync(() =>
        {

            MSAAElement? msaaElement;
            try
            {
                MSAAAutomation msaaAutomation = new MSAAAutomation();
                msaaElement = msaaAutomation.FromPoint(new Point(x, y));
            }
            catch
            {
                // Any MSAA failure is turned into a null result, not a faulted task.
                msaaElement = null;
            }

            if (msaaElement is null)
            {
                return null;
            }

            return msaaElement;
        }, cancellationToken);
    }

    public MSAAElement? GetWindowFromHandle(IntPtr hWnd)
    {
        // A zero handle returns null without calling into MSAA.
        if (hWnd == IntPtr.Zero)
        {
            return null;
        }
        MSAAAutomation msaaAutomation = new MSAAAutomation();
        return msaaAutomation.FromHandle(hWnd);
    }

    /// <summary>
    /// Runs the function on a thread-pool task and sends its outcome through a
    /// TaskCompletionSource; cancellation completes that source directly. The Try* setters let
    /// whichever comes first win, and the other call is ignored.
    /// </summary>
    private async Task<TResult> GetResultSafeTimeoutAsync<TResult>(Func<TResult> function, CancellationToken cancellationToken)
    {
        var taskCompletionSource = new TaskCompletionSource<TResult>();

        using (cancellationToken.Register((state) =>
        {
            var (taskCompletionSource, cancellationToken) = ((TaskCompletionSource<TResult>, CancellationToken))state!;
            taskCompletionSource.TrySetCanceled(cancellationToken);
        }, (taskCompletionSource, cancellationToken)))
        {
            // The static lambda gets its inputs through the state tuple. Passing the token to
            // StartNew stops the work from starting if cancellation has already happened, but
            // cannot halt work that is running.
            _ = Task.Factory.StartNew(static (state) =>
            {
                var (taskCompletionSource, function) = ((TaskCompletionSource<TResult>, Func<TResult>))state!;

                try
                {
                    var result = function();
                    taskCompletionSource.TrySetResult(result);
                }
                catch (Exception e)
                {
                    taskCompletionSource.TrySetException(e);
                }
            }, (taskCompletionSource, function), cancellationToken);

            // The registration is disposed only after this await, so cancellation can act for the
            // whole wait.
            return await taskCompletionSource.Task.ConfigureAwait(false);
        }
    }
}
