namespace WelveLia.DTOs.Core.Identity.OpenId;

/// <summary>
/// Результат проверки соединения.
/// </summary>
/// <param name="IsSuccess">Флаг, указывающий на успешность проверки соединения.</param>
/// <param name="Message">Сообщение с результатом проверки соединения.</param>
public record struct ConnectionCheckResult(bool IsSuccess, string Message = null);
