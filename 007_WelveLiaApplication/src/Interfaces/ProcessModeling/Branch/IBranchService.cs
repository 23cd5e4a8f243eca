using WelveLia.Domain.ProcessModeling.ValueObjects;

namespace WelveLia.Application.Interfaces.ProcessModeling.Branch;

/// <summary>
/// Forks a map's history into a new branch. If the caller does not pass newBranchId or userId, they
/// stay Guid.Empty.
/// </summary>
public interface IBranchService
{
    /// <summary>
    /// Выделяет новую ветку из существующей линии истории.
    /// Если atVersion совпадает с текущей версией источника — fast-path (без replay).
    /// Иначе — регенерирует состояние, обрезая историю до версии atVersion (включительно).
    /// </summary>
    Task<BranchInfo> ForkAsync(Guid aggregateId, Guid fromBranchId, long atVersion, string newBranchName, Guid newBranchId = default, bool isAgeementEnabled = false, Guid userId = default, CancellationToken ct = default);
}
