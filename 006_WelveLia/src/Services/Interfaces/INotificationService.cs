/*
 * Declares listing notifications, marking a list of them read by id, and adding one from a
 * request.
 */
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.InputModels;
using WelveLia.ViewModels;

namespace WelveLia.Services.Interfaces;

public interface INotificationService
{
    Task<List<NotificationViewModel>> GetNotifications();
    Task ReadNotifications(List<Guid> notificationIds);
    Task AddNotification(NotificationCreateRequest request);
}
