using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.Identity.Matchers;

/// <summary>
/// Один кандидат tier-цепочки.
/// </summary>
/// <param name="EmployeeRowId">RowId кандидата.</param>
/// <param name="Method">Метод матча.</param>
/// <param name="Confidence">Оценка в [0;1].</param>
/// <param name="EvidenceHash">Хеш эвиденции.</param>
public sealed record MatchCandidate(
    string EmployeeRowId,
    IdentityMatchMethod Method,
    float Confidence,
    string EvidenceHash);

/// <summary>
/// Матчер внешнего ресурса: несколько реализаций, порядок
/// задан <see cref="TierOrder" />. Никакого эмбеддингового/нейросетевого шага — только явная
/// таблица приоритетов.
/// </summary>
public interface IExternalIdentityMatcher
{
    /// <summary>
    /// Ключ порядка в tier-цепочке; меньшее значение пробуется первым.
    /// </summary>
    int TierOrder { get; }

    /// <summary>
    /// Стабильное имя tier'а для логов/телеметрии.
    /// </summary>
    string TierName { get; }

    /// <summary>
    /// Ищет существующих Employee-кандидатов по эвиденциям ресурса. Никогда не создаёт записи;
    /// 0 строк — нормальный случай (Unmapped), побочных эффектов нет.
    /// </summary>
    /// <param name="sourceSystem">Код системы ресурса.</param>
    /// <param name="rawResource">Сырой идентификатор ресурса.</param>
    /// <param name="email">Email из исходной записи (если есть).</param>
    /// <param name="displayName">Отображаемое имя (если есть).</param>
    /// <param name="cancellationToken">Отмена.</param>
    /// <returns>Кандидаты (возможно пусто).</returns>
    Task<IReadOnlyList<MatchCandidate>> FindCandidatesAsync(
        string sourceSystem,
        string rawResource,
        string? email,
        string? displayName,
        CancellationToken cancellationToken);
}
