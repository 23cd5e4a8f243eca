using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;

namespace WelveLia.AI.Services;

/// <summary>
/// A chat client that asks the factory for the configured client on each call, so settings
/// changed after start apply. Throws when AI is not configured.
/// </summary>
public sealed class DeferredChatClient(IAiServiceFactory factory) : IChatClient
{
    private async Task<IChatClient> ClientAsync(CancellationToken ct) =>
        await factory.CreateChatClientAsync(ct) ?? throw new InvalidOperationException("AI is not configured");

    public async Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
        await (await ClientAsync(cancellationToken)).GetResponseAsync(messages, options, cancellationToken);

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var update in (await ClientAsync(cancellationToken)).GetStreamingResponseAsync(messages, options, cancellationToken))
            yield return update;
    }

    public object? GetService(Type serviceType, object? serviceKey = null) => serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose() { }
}
