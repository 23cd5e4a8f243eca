using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.ProcessModeling.Approval;

/// <summary>
/// Сервис запуска процесса согласования.
/// Выполняет всю необходимую инициализацию: проверку прав, обновление состояния, 
/// запуск заданий, слияние черновика с публикацией.
/// </summary>
public interface IApprovalStartService
{
    /// <summary>
    /// Запускает процесс согласования для карты.
    /// Выполняет полный запуск: обновление состояния, создание заданий, 
    /// синхронизацию ветки черновика с публикацией и уведомления.
    /// </summary>
    /// <param name="request">Данные о запросе на запуск как DTO модель.</param>
    /// <param name="user">Пользователь, инициирующий запуск.</param>
    /// <param name="cancellationToken">Токен отмены операции.</param>
    /// <returns>Задача выполнения.</returns>
    Task StartApprovalAsync(StartApprovalRequestDto request, UserDto user, CancellationToken cancellationToken);
}
