/*
 * Wraps an attached JsonRpc connection: it calls the remote method "ExecuteFunctionAsync" with one
 * JSON string argument and returns the reply string, and disposing it disposes the connection
 * once.
 */
using Newtonsoft.Json.Linq;
using StreamJsonRpc;

namespace TaskRecorder.Core.Services.Chromium;

public sealed class JsonRpcNativeMessagingHost : IDisposable
{
    private readonly JsonRpc _jsonRpc;
    private bool _disposed;

    public JsonRpcNativeMessagingHost(JsonRpc jsonRpc)
    {
        _jsonRpc = jsonRpc;
    }

    public Task<string?> ExecuteFunctionAsync(string functionJson, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(functionJson);
        ObjectDisposedException.ThrowIf(_disposed, this);

        return _jsonRpc.InvokeWithCancellationAsync<string>("ExecuteFunctionAsync", Wrap(functionJson), cancellationToken);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _jsonRpc.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// The params array turns the single string into the positional argument list that the
    /// invocation takes.
    /// </summary>
    private static object[] Wrap(params object[] values) => values;
}
