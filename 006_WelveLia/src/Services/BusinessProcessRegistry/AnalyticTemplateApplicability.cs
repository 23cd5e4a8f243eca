using WelveLia.Services.BusinessProcessRegistry.Queries;

namespace WelveLia.Services.BusinessProcessRegistry;

/// <summary>
/// 분석 템플릿의 요소별 적용 대상 판정 — 맵 메타와 스코프별 바인딩으로 요소 유형의 적용 대상을 찾는다.
/// </summary>
public sealed class AnalyticTemplateApplicability : IRegistryTemplateApplicability
{
  /// <summary>맵 ID별 메타.</summary>
  private IReadOnlyDictionary<Guid, RegistryMapMeta> mapMetaById;

  /// <summary>스코프별 적용 대상 바인딩.</summary>
  private IReadOnlyDictionary<RegistryElementScope, HashSet<int>> bindings;

  /// <summary>
  /// <paramref name="mapMetaById"/> + 한 번의 바인딩 프리로드 결과로 일괄 판정기를 구성한다.
  /// </summary>
  public AnalyticTemplateApplicability(
    IReadOnlyDictionary<Guid, RegistryMapMeta> mapMetaById,
    IReadOnlyDictionary<RegistryElementScope, HashSet<int>> bindings)
  {
    this.mapMetaById = mapMetaById;
    this.bindings = bindings;
  }

  /// <inheritdoc/>
  public IReadOnlySet<int>? ForElement(Guid mapId, string elementType)
  {
    // A map missing from the preloaded metadata yields null rather than an empty set.
    if (!mapMetaById.TryGetValue(mapId, out var meta)) return null;
    // Also null when the scope has no binding. The stored set is returned as is and shared between
    // calls.
    return bindings.GetValueOrDefault(meta.ScopeOf(elementType));
  }
}
