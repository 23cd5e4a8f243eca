namespace WelveLia.Infrastructure.HotLayer;

/// <summary>
/// force bypasses only the minimum buffer size check. The inactive sweep skips aggregates compacted
/// within the cooldown, so repeated calls do not recompact them. The token comes before force, so
/// callers must name force or pass a token.
/// </summary>
public interface ICompactionService
{
    /// <summary>
    /// Компактирует события агрегата и его каскадных дочерних агрегатов
    /// из Redis в PostgreSQL Event Store.
    /// </summary>
    /// <param name="aggregateId">Идентификатор агрегата</param>
    /// <param name="branchId">Идентификатор ветки</param>
    /// <param name="ct">Токен отмены</param>
    /// <param name="force">
    /// Форсированная проверка готовности к компактированию.
    /// Если установлено в true, то буфер Redis будет компактирован
    /// вне зависимости от достижения минимального размера буфера
    /// </param>
    Task<CompactionResult> CompactAsync(Guid aggregateId, Guid branchId, CancellationToken ct = default, bool force = false);

    /// <summary>
    /// Массовая компактация агрегатов,
    /// бездействовавших дольше <see cref="HotLayerOptions.CompactionInactivityMinutes"/> минут.
    /// Уже компактированные агрегаты пропускаются в пределах <see cref="HotLayerOptions.CompactionCooldownMinutes"/>
    /// минут после последней компактации.
    /// </summary>
    Task<IReadOnlyList<CompactionResult>> CompactInactiveAggregatesAsync(CancellationToken ct = default);
}
