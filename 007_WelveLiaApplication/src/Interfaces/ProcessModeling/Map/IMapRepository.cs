using WelveLia.Application.DTOs.ProcessModeling.NodesMap;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;

namespace WelveLia.Application.Interfaces.ProcessModeling.Map;

/// <summary>
/// Map data access. The hierarchy batch is read through a BaseHierarchy subtype T, and results are
/// keyed by map id.
/// </summary>
public interface IMapRepository
{
    /// <summary>
    /// Пакетное получение информации об иерархии и статусе для указанных идентификаторов карт.
    /// Возвращает словарь &lt;mapId, DTO&gt;.
    /// </summary>
    Task<Dictionary<Guid, MapHierarchyDto>> GetHierarchyInfoBatchAsync<T>(IEnumerable<Guid> mapIds, CancellationToken cancellationToken = default) where T : BaseHierarchy;
}
