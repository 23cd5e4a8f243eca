using System.Buffers;
using System.Runtime.CompilerServices;

namespace WelveLia.TaskMining.Engine.Events;

/// <summary>An event source reading one snapshot file, opened for reading and released when the
/// enumeration ends.</summary>
public sealed class SnapshotEventSource : IEventSource
{
    private readonly string path;

    public SnapshotEventSource(string path)
    {
        this.path = path;
    }

    public async IAsyncEnumerable<RawEvent> ReadAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The enumerator is disposed before the file, and the file stays open until the caller
        // finishes or disposes the enumeration.
        await using var file = File.OpenRead(path);
        // The token reaches the snapshot reader, so a token passed through WithCancellation also
        // stops the read.
        await using var enumerator = EventSnapshot.ReadAsync(file, cancellationToken).GetAsyncEnumerator();
        while (await enumerator.MoveNextAsync())
        {
            yield return enumerator.Current;
        }
    }
}
