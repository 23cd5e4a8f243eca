namespace WelveLia.AI.Services.Ingestion;

/// <summary>Событие журнала, подготовленное к загрузке.</summary>
/// <param name="CaseId">Идентификатор дела.</param>
/// <param name="Activity">Имя действия.</param>
/// <param name="Timestamp">Время события.</param>
/// <param name="EndTimestamp">Время окончания, если есть.</param>
/// <param name="Resource">Исполнитель, если есть.</param>
/// <param name="AttributesJson">Дополнительные атрибуты в JSON, если есть.</param>
public sealed record IngestionEventDto(
    string CaseId,
    string Activity,
    DateTime Timestamp,
    DateTime? EndTimestamp,
    string? Resource,
    string? AttributesJson);
