/*
 * Records a notification and then emails each of its target users. SendNotificationAsync first
 * stores a copy of the request through INotificationService. It then loads the initiating user and
 * the recipients through IUserQueryService. For each recipient it builds a localized mail with
 * INotificationMessageBuilder and hands it to IMailService, one after another in the loop.
 */
using WelveLia.Services.Interfaces.Core.Notification;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using WelveLia.Models.Email;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Common;
using WelveLia.Application.Interfaces.Core.Identity;

namespace WelveLia.Infrastructure.Notification
{
	public class MasterNotificationService : IMasterNotificationService
	{
		#region Constructor

		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly IStringLocalizer<SharedResource> _localizer;
		private readonly ILogger<MasterNotificationService> _logger;
		private readonly IMailService _mailService;
		private readonly INotificationMessageBuilder _messageBuilder;
		private readonly INotificationService _notificationService;
		private readonly IUserQueryService _userQueryService;

		public MasterNotificationService
		(
			INotificationService notificationService,
			IMailService mailService,
			INotificationMessageBuilder messageBuilder,
			IHttpContextAccessor httpContextAccessor,
			IStringLocalizer<SharedResource> localizer,
			ILogger<MasterNotificationService> logger,
			IUserQueryService userQueryService
		)
		{
			_notificationService = notificationService;
			_mailService = mailService;
			_messageBuilder = messageBuilder;
			_httpContextAccessor = httpContextAccessor;
			_localizer = localizer;
			_logger = logger;
			_userQueryService = userQueryService;
		}

		#endregion

		#region MasterNotificationService

		public async Task SendNotificationAsync(NotificationModule moduleKey, NotificationCreateRequest request, CancellationToken cancellationToken)
		{
			// For the ProjectError module the stored Description is replaced by ErrorDetail; other
			// modules keep the request's Description. The notification is saved before any mail is
			// built.
			await _notificationService.AddNotification(new NotificationCreateRequest
			{
				Type = request.Type,
				Title = request.Title,
				Description = moduleKey == NotificationModule.ProjectError ? request.ErrorDetail : request.Description,
				Identificator = request.Identificator,
				IdentificatorValue = request.IdentificatorValue,
				ProjectId = request.ProjectId,
				IsApproved = request.IsApproved,
				ToUsers = request.ToUsers,
				ProcessName = request.ProcessName,
				InitiatorUserId = request.InitiatorUserId
			});

			WelveLia.Application.DTOs.Core.Identity.UserLiteDto? initiatorUser = null;
			
			// Without an InitiatorUserId, or when the lookup finds no user, the mail context gets
			// a null InitiatorUser.
			if (request.InitiatorUserId.HasValue)
			{
				var initiatorResult = await _userQueryService.GetUsersByIdsAsync(new[] { request.InitiatorUserId.Value }, cancellationToken);
				initiatorUser = initiatorResult.FirstOrDefault();
			}

			var notifyUsers = await _userQueryService.GetUsersByIdsAsync(request.ToUsers, cancellationToken);

			foreach (var notifyUser in notifyUsers)
			{
				// The host name comes from the request when set and otherwise from the current
				// HTTP request; with neither, as outside a request, it is null. The mail context
				// keeps Description and ErrorDetail as separate fields whatever the module.
				var mail = await _messageBuilder.BuildMailMessageAsync(new NotificationContext
				{
					HostName = request.HttpHostName ?? _httpContextAccessor.HttpContext?.Request.Host.Value,
					Type = request.Type,
					Identificator = request.Identificator,
					IdentificatorValue = request.IdentificatorValue,
					ProcessName = request.ProcessName,
					IsApproved = request.IsApproved,
					NotifyUser = notifyUser,
					InitiatorUser = initiatorUser,
					Description = request.Description,
					Comment = request.Comment,
					ErrorMessage = request.ErrorMessage,
					ErrorDetail = request.ErrorDetail,
				}, _localizer, cancellationToken);

				// The boolean result is ignored; TrySendMailAsync logs its own failures and
				// returns false, so one failed mail does not stop the rest.
				await _mailService.TrySendMailAsync(mail, cancellationToken);
			}
		}

		#endregion
	}
}
