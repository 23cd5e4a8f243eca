using WelveLia.Mining.Models.StableLayout;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Провайдер модели стабильного лэйаута процесса.
/// </summary>
public interface IStableLayoutModelProvider
{
    /// <summary>
    /// objectType may be null. The returned model is not nullable.
    /// </summary>
    Task<GlobalLayoutModel> GetAsync(Guid businessProcessId, string? objectType, CancellationToken cancellationToken);
}
