namespace WelveLia.AI.Services.Discovery.Actions.Channels;

/// <summary>
/// Данные уведомления, собранные из контекста PiG.
/// Transport-agnostic — каждый транспорт форматирует по-своему.
/// </summary>
public sealed record NotificationPayload(
    string Title,
    string Body,
    string Severity,
    Guid? RelatedInsightId,
    Guid? BusinessProcessId);
