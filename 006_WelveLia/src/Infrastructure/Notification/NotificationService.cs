/*
 * Stores notifications in the database, lists them for the current user, marks them read and
 * pushes new ones over SignalR. Each notification holds its recipient ids in ToUsers and its
 * reader ids in ReadBy. Reading a list resolves sender names and map titles after the main query.
 * Adding one saves it first and then broadcasts a view model.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Common.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.ViewModels;

namespace WelveLia.Infrastructure.Notification
{
    public class NotificationService : INotificationService
    {
        private readonly ICurrentUser _currentUser;
        private readonly PSDatabaseContext _dbContext;
        private readonly SignalRService _signalRService;
        private readonly IDateTimeProvider _timeProvider;

        public NotificationService
        (
            PSDatabaseContext dbContext,
            ICurrentUser currentUser,
            SignalRService signalRService,
            IDateTimeProvider timeProvider
        )
        {
            _dbContext = dbContext;
            _currentUser = currentUser;
            _signalRService = signalRService;
            _timeProvider = timeProvider;
        }

        /// <summary>
        /// Returns the notifications addressed to the current user, newest first. IsRead is
        /// computed per user from ReadBy. FromUser and Title are filled in memory afterwards.
        /// </summary>
        public async Task<List<NotificationViewModel>> GetNotifications()
        {
            var userId = _currentUser.GetUserId();
            var result = await _dbContext.Notifications
                .Where(x => x.ToUsers.Contains(userId))
                .OrderByDescending(x => x.Date)
                .Select(x => new NotificationViewModel
                {
                    Id = x.Id,
                    Date = x.Date,
                    Description = x.Description,
                    FromUser = string.Empty,
                    FromUserId = x.FromUserId,
                    Identificator = x.Identificator,
                    IdentificatorValue = x.IdentificatorValue,
                    Type = x.Type,
                    IsRead = x.ReadBy.Contains(userId),
                    Title = x.Title,
                    ToUserIds = x.ToUsers
                })
                .ToListAsync();

            // User ids are strings while FromUserId is a Guid. The lookup only matches when stored
            // ids use Guid.ToString()'s lowercase hyphenated form.
            var userIds = result.Select(x =>  x.FromUserId.ToString()).Distinct().ToList();
            var users = await _dbContext.Users.Where(x => userIds.Contains(x.Id)).ToListAsync();

            // Empty Guids and monitoring alerts are skipped, because alerts keep their stored
            // Title. The HashSet removes repeated map ids.
            var identifiers = result
                .Where(item => item.Identificator != Guid.Empty)
                .Where(item => item.Type != NotificationType.TaskMiningMonitoringAlert)
                .Select(item => item.Identificator)
                .ToHashSet();

            // With no map ids the Maps query is skipped and an empty dictionary is used.
            var maps = identifiers is { Count: > 0 }
                ? await _dbContext.Maps.Where(map => identifiers.Contains(map.Id))
                    .ToDictionaryAsync(map => map.Id, map => map.Title)
                : new Dictionary<Guid, string>();

            foreach (var item in result)
            {
                var user = users.FirstOrDefault(x => x.Id == item.FromUserId.ToString());
                if (user is not null)
                {
                    item.FromUser = user.DisplayName;
                }

                // Non-alert items get the map's current title rather than the stored one. A
                // deleted or missing map gives an empty title.
                item.Title = item.Type == NotificationType.TaskMiningMonitoringAlert
                    ? item.Title
                    : maps.GetValueOrDefault(item.Identificator) ?? string.Empty;
            }

            return result;
            
        }

        /// <summary>
        /// Ids that match no notification are ignored. The Contains check keeps ReadBy free of
        /// duplicates, so repeated calls change nothing. An empty list still reaches
        /// SaveChangesAsync, which then has nothing to write.
        /// </summary>
        public async Task ReadNotifications(List<Guid> notificationIds)
        {
            var userId = _currentUser.GetUserId();

            var notifications = await _dbContext.Notifications.Where(x => notificationIds.Contains(x.Id)).ToListAsync();

            foreach (var notification in notifications)
            {
                if (!notification.ReadBy.Contains(userId))
                {
                    notification.ReadBy.Add(userId);
                }
            }

            await _dbContext.SaveChangesAsync();
        }

        public async Task AddNotification(NotificationCreateRequest request)
        {
           
            // A non-empty InitiatorUserId wins. A null or Guid.Empty value falls back to the
            // current user.
            var userId = request.InitiatorUserId is { } id && id != Guid.Empty ? id : _currentUser.GetUserId();

            var notification = new Domain.Core.Notifications.Notification
            {
                Title = request.Title ?? request.ProcessName,
                Description = request.Description,
                FromUserId = userId,
                Identificator = request.Identificator,
                IdentificatorValue = request.IdentificatorValue,
                Date = _timeProvider.UtcNow,
                ToUsers = request.ToUsers.ToList(),
                Type = request.Type,
                ReadBy = [ ]
            };

            // Saving before building the view model means the pushed Id and Date come from the
            // stored entity.
            var notificationEntity = await _dbContext.Notifications.AddAsync(notification);

            await _dbContext.SaveChangesAsync();

            // A sender missing from Users yields an empty FromUser rather than an error.
            var user = await _dbContext.Users.FirstOrDefaultAsync(x => x.Id == userId.ToString());

            var notificationToSignalr = new NotificationViewModel
            {
                Id = notificationEntity.Entity.Id,
                Date = notificationEntity.Entity.Date,
                Description = notificationEntity.Entity.Description,
                FromUserId = userId,
                Identificator = notificationEntity.Entity.Identificator,
                IdentificatorValue = notificationEntity.Entity.IdentificatorValue,
                Type = notificationEntity.Entity.Type,
                IsRead = false,
                Title = request.ProcessName ?? notificationEntity.Entity.Title,
                FromUser =  user is not null ? user.DisplayName : string.Empty,
                ToUserIds = request.ToUsers.ToList()
            };

            // For TaskMiningMonitoring notifications the pushed title is replaced by the title of
            // the map matching Identificator, or empty if there is none.
            if (notificationEntity.Entity.Type == NotificationType.TaskMiningMonitoring)
            {
                var maptitle = await _dbContext.Maps.Where(map => map.Id == notificationEntity.Entity.Identificator)
                    .Select(map => map.Title).FirstOrDefaultAsync();

                notificationToSignalr.Title = maptitle ?? string.Empty;
            }

            // The push runs only after the save succeeded. If it throws, the notification stays
            // stored and GetNotifications will still return it.
            await _signalRService.NewNotification(notificationToSignalr);
        }
    }
}
