using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Сервис жизненного цикла MAF-агентов: запуск сессии, чтение состояния, отмена.
/// </summary>
public interface IMafAgentService
{
    /// <summary>
    /// Запускает MAF-агентскую сессию.
    /// </summary>
    Task<AgentSessionRecord> StartAsync(MafAgentStartInput input, CancellationToken cancellationToken);

    /// <summary>
    /// Текущее состояние сессии.
    /// </summary>
    Task<AgentSessionRecord?> GetAsync(Guid sessionId, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a reason and returns the session record, which may be null.
    /// </summary>
    Task<AgentSessionRecord?> CancelAsync(Guid sessionId, string reason, CancellationToken cancellationToken);
}
