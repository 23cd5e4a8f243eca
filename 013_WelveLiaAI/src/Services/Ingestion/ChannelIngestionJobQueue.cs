using System.Threading.Channels;

namespace WelveLia.AI.Services.Ingestion;

/// <summary>Прогресс разбора источника.</summary>
/// <param name="RowsRead">Сколько записей прочитано.</param>
/// <param name="RowsSkipped">Сколько пропущено как неразбираемое.</param>
/// <param name="BytesRead">Сколько байт источника прочитано.</param>
/// <param name="RowsTotal">Всего записей в источнике, если оно известно заранее.</param>
public sealed record ParseProgress(
    long RowsRead,
    int RowsSkipped,
    long BytesRead,
    long? RowsTotal);

/// <summary>Сохранённый в спуле файл.</summary>
/// <param name="SpoolId">Ключ файла спула.</param>
/// <param name="Length">Размер файла в байтах.</param>
public sealed record SpoolEntry(string SpoolId, long Length);

/// <summary>
/// Очередь пробуждений обработчика задач загрузки на канале ёмкостью один: повторные
/// уведомления схлопываются в одно.
/// </summary>
public sealed class ChannelIngestionJobQueue : IIngestionJobQueue
{
    /// <summary>
    /// Capacity one with DropOldest means TryWrite never fails. Any number of Notify calls before a
    /// wait leave a single pending signal.
    /// </summary>
    private readonly Channel<bool> _wakeups = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });

    public void Notify() => _wakeups.Writer.TryWrite(true);

    /// <summary>Ждёт уведомления; <see langword="false"/>, если истёк таймаут.</summary>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Linked so that either the timeout or the caller's token ends the wait.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await _wakeups.Reader.WaitToReadAsync(timeoutSource.Token);
            // Consumes the signal so the next wait blocks until a new Notify. If another reader
            // took it first, this still returns true.
            _wakeups.Reader.TryRead(out _);
            return true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timeout yields false. Cancellation by the caller propagates as an
            // exception.
            return false;
        }
    }
}
