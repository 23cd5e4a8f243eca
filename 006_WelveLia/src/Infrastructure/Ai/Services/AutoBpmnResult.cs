namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>Итог автоматической сборки модели.</summary>
/// <param name="Ok">Успех.</param>
/// <param name="Error">Причина отказа.</param>
/// <param name="MapId">Созданная модель.</param>
/// <param name="BranchId">Основная ветка (<c>Definitions.ProcessId</c>) — по ней лежит ВСЯ диаграмма:
/// дочерние модели целевого проекта рисует редактор, но этот контур (модель ИИ-конфигурации)
/// целевой проект не видит.</param>
/// <param name="ReplacedMapId">Идентификатор прошлой версии модели, которую заменил ИИ.
/// Ее файл сохранён как черновик для сравнения; <c>null</c>, если модели не было.</param>
public sealed record AutoBpmnResult(
    bool Ok,
    string? Error,
    Guid? MapId,
    Guid? BranchId,
    int ActivityCount,
    int GatewayCount,
    int NodeCount,
    bool IsDraft,
    Guid? ReplacedMapId)
{
    /// <summary>
    /// A failure carries only the error text: no ids, zero counts, not a draft, and no replaced
    /// model.
    /// </summary>
    public static AutoBpmnResult Fail(string error) => new(false, error, null, null, 0, 0, 0, false, null);
}
