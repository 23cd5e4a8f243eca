/*
 * Wraps an unbounded channel of stream chunks that several producers may write to and a single
 * consumer reads. Disposing completes the writer, so the reader ends once it has drained what is
 * queued.
 */
using System.Threading.Channels;
using WelveLia.AI.Models.Intelligence;

namespace WelveLia.AI.Services.Intelligence;

internal sealed class ToolCallScope : IDisposable
{
    public ChannelWriter<IntelligenceStreamChunk> Writer { get; }

    public ChannelReader<IntelligenceStreamChunk> Reader { get; }

    public ToolCallScope()
    {
        var channel = Channel.CreateUnbounded<IntelligenceStreamChunk>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });
        Writer = channel.Writer;
        Reader = channel.Reader;
    }

    public void Dispose() => Writer.TryComplete();
}
