/*
 * Buffers notifications in an in-memory channel that holds at most 1000 items. Producers call
 * Enqueue, which fails instead of waiting when the channel is full. Consumers await DequeueAsync
 * and receive items one at a time, in the order they were written.
 */
using WelveLia.Shared.Queues;
using System.Collections.Concurrent;
using System.Threading.Channels;

namespace WelveLia.Infrastructure.Queues;

public class NotificationQueue<T>: INotificationQueue<T>
{
    private readonly Channel<T> _queue;

    public NotificationQueue()
    {
        var opts = new BoundedChannelOptions(1000)
        {
            // Wait для backpressure
            FullMode = BoundedChannelFullMode.Wait
        };
        _queue = Channel.CreateBounded<T>(opts);
    }
        
    public void Enqueue(T notification)
    {
        // Попытка записать без блокировки при полной очереди кинет исключение
        if (!_queue.Writer.TryWrite(notification))
        {
            throw new InvalidOperationException("Unable to enqueue notification.");
        }
    }

    public async Task<T> DequeueAsync(CancellationToken cancellationToken)
    {
        // Suspends until an item is available; cancelling the token ends the wait with
        // OperationCanceledException.
        var result = await _queue.Reader.ReadAsync(cancellationToken);
        return result;
    }
}
