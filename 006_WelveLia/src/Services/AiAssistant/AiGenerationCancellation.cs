/*
 * Keeps at most one live cancellation scope per chat session in a dictionary guarded by a lock.
 * Begin registers a new scope and cancels whichever scope it replaces. Cancel removes and cancels
 * the current scope on demand. Disposing a scope unregisters it only if it is still the registered
 * one. Each scope's token is linked to the caller's token, so either source can stop the
 * generation.
 */
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.AiAssistant;

/// <summary>
/// Держит по одному токену отмены на каждую сессию чата: новый запрос по сессии
/// отменяет идущую генерацию, явная отмена разрывает текущую по Id сессии.
/// </summary>
public sealed class AiGenerationCancellation : IAiGenerationCancellation
{
    /// <summary>
    /// Maps a session Id to its currently registered scope; it is read and written only under
    /// _gate.
    /// </summary>
    private readonly Dictionary<Guid, Scope> _sessions = new();
    private readonly object _gate = new();
    private readonly ILogger<AiGenerationCancellation> _logger;

    public AiGenerationCancellation(ILogger<AiGenerationCancellation> logger)
    {
        _logger = logger;
    }

    public IAiGenerationScope Begin(Guid sessionId, CancellationToken linkedToken)
    {
        // Because the source is linked, cancelling linkedToken also cancels this generation's
        // token.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(linkedToken);
        var scope = new Scope(this, sessionId, cts);
        Scope? previous;

        lock (_gate)
        {
            _sessions.TryGetValue(sessionId, out previous);
            // предыдущая генерация устарела и не должна больше писать в сессию
            previous?.MarkSuperseded();
            _sessions[sessionId] = scope;
        }

        // The old scope is cancelled outside the lock, so callbacks registered on its token run
        // without holding _gate.
        previous?.Cancel();

        return scope;
    }

    public bool Cancel(Guid sessionId)
    {
        Scope? scope;
        lock (_gate)
        {
            // The scope is removed before it is cancelled, so a later Dispose of this scope finds
            // nothing to release.
            _sessions.Remove(sessionId, out scope);
        }

        if (scope is null)
        {
            _logger.LogInformation("Отмена генерации для сессии {SessionId}: активной генерации нет", sessionId);
            return false;
        }

        // Scope.Cancel swallows only ObjectDisposedException, so exceptions thrown by token
        // callbacks land in the catch and yield false.
        try
        {
            scope.Cancel();
            _logger.LogInformation("Генерация сессии {SessionId} отменена по запросу пользователя", sessionId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка при отмене генерации сессии {SessionId}", sessionId);
            return false;
        }
    }

    private void Release(Guid sessionId, Scope scope)
    {
        lock (_gate)
        {
            // The reference check stops an older scope, disposed after Begin replaced it, from
            // unregistering the newer scope of the same session.
            if (_sessions.TryGetValue(sessionId, out var current) && ReferenceEquals(current, scope))
                _sessions.Remove(sessionId);
        }
    }

    private sealed class Scope : IAiGenerationScope, IDisposable
    {
        private readonly AiGenerationCancellation _owner;
        private readonly Guid _sessionId;
        private readonly CancellationTokenSource _source;
        private volatile bool _isSuperseded;

        public Scope(AiGenerationCancellation owner, Guid sessionId, CancellationTokenSource source)
        {
            _owner = owner;
            _sessionId = sessionId;
            _source = source;
        }

        public CancellationToken Token => _source.Token;

        public bool IsSuperseded => _isSuperseded;

        public void MarkSuperseded()
        {
            _isSuperseded = true;
        }

        public void Cancel()
        {
            try
            {
                _source.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _owner.Release(_sessionId, this);
            _source.Dispose();
        }
    }
}
