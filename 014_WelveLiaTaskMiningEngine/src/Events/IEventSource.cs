/*
 * Supplies raw events as an asynchronous stream that can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;

namespace WelveLia.TaskMining.Engine.Events;

public interface IEventSource
{
    IAsyncEnumerable<RawEvent> ReadAsync(CancellationToken cancellationToken);
}
