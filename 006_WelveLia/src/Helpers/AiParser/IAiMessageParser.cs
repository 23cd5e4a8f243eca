/*
 * Parses an AI message into a cancellable async stream of typed segments.
 */
namespace WelveLia.Helpers.AiParser;

public interface IAiMessageParser
{
    IAsyncEnumerable<IMessageSegment> ParseAsync(string message,
        CancellationToken token = default);
}
