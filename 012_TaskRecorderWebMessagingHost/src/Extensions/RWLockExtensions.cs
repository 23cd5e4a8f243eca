/*
 * Turns ReaderWriterLockSlim enter and exit calls into IDisposable handles, so a using declaration
 * releases the lock at the end of its scope even when an exception is thrown. Each method blocks
 * until that lock mode is granted, then returns the handle.
 */
namespace TaskRecorder.WebMessagingHost.Extensions;

public static class RWLockExtensions
{
    private sealed class ActionDisposable : IDisposable
    {
        private readonly Action _action;

        public ActionDisposable(Action action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        /// <summary>
        /// Each call runs the exit action again, so a handle must be disposed exactly once for each
        /// time the lock was entered.
        /// </summary>
        public void Dispose()
        {
            _action();
        }
    }

    public static IDisposable GetReadLock(this ReaderWriterLockSlim @lock)
    {
        @lock.EnterReadLock();
        return new ActionDisposable(() => @lock.ExitReadLock());
    }

    /// <summary>
    /// A holder of the upgradeable read lock may enter the write lock while still holding it, as
    /// Router.RemoveSocket(string) does.
    /// </summary>
    public static IDisposable GetUpgradeableReadLock(this ReaderWriterLockSlim @lock)
    {
        @lock.EnterUpgradeableReadLock();
        return new ActionDisposable(() => @lock.ExitUpgradeableReadLock());
    }

    public static IDisposable GetWriteLock(this ReaderWriterLockSlim @lock)
    {
        @lock.EnterWriteLock();
        return new ActionDisposable(() => @lock.ExitWriteLock());
    }
}
