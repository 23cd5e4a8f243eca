/*
 * Runs a background import of users from Active Directory and notifies the users allowed to edit
 * user accounts. Execute looks up those recipients once, posts a start notification, calls the
 * import service, then maps the returned status to a notification type and a localized description
 * for a second notification. An Exception status is rethrown after that notification, so the job
 * still ends failed. A status outside the four handled ones throws before any completion notice is
 * sent.
 */
using System.ComponentModel;
using Hangfire.Server;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Shared.Constants;

namespace WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers;

public sealed class LdapUsersImportJob : IScopedService
{
    private readonly IImportUserService _importService;

    private readonly INotificationService _notificationService;

    private readonly IStringLocalizer<SharedResource> _localizer;

    private readonly IAccessEvaluationService _accessEvaluationService;

    public LdapUsersImportJob(
        IImportUserService importService, 
        INotificationService notificationService, 
        IStringLocalizer<SharedResource> localizer,
        IAccessEvaluationService accessEvaluationService)
    {
        _importService = importService;
        _notificationService = notificationService;
        _localizer = localizer;
        _accessEvaluationService = accessEvaluationService;
    }

    public async Task Execute(PerformContext context, CancellationToken cancellationToken)
    {
        // The job's full name is put into the start message; a null name is shown as an empty
        // string.
        var jobName = context.BackgroundJob.Job.GetJobFullName();

        var recipients = await GetNotificationRecipients(cancellationToken);
        
        await _notificationService.AddNotification(
            new()
            {
                ToUsers = recipients,
                Type = Domain.Common.Enums.NotificationType.AdImportStarted,
                Description = _localizer["AdImportStarted", jobName ?? ""]
            });

        var result = await _importService.ImportUsersFromActiveDirectory(true, cancellationToken);

        // Three of the four handled statuses share AdImportFailed; the description built next
        // carries the specific reason.
        var notificationType = result.Status switch
        {
            Shared.Operations.StatusOperation.Success => Domain.Common.Enums.NotificationType.AdImportCompleted,
            Shared.Operations.StatusOperation.Exception => Domain.Common.Enums.NotificationType.AdImportFailed,
            Shared.Operations.StatusOperation.UserConnectorDisable => Domain.Common.Enums.NotificationType.AdImportFailed,
            Shared.Operations.StatusOperation.AccessDenied => Domain.Common.Enums.NotificationType.AdImportFailed,
            _ => throw new InvalidEnumArgumentException()
        };

        // Only an Exception status whose exception is EmptyDataImportLdapException gets a reason,
        // the "users not found" text; any other exception gets the generic failure text.
        var description = result.Status switch
        {
            Shared.Operations.StatusOperation.Success => _localizer["AdImportCompleted"],

            Shared.Operations.StatusOperation.Exception => result.Exception is EmptyDataImportLdapException
                ? _localizer["AdImportFailedWithReason", _localizer["ImportUsersNotFound"]]
                : _localizer["AdImportFailed"],

            Shared.Operations.StatusOperation.UserConnectorDisable => _localizer["AdImportFailedWithReason", _localizer["NoEnableUserConnector"]],

            Shared.Operations.StatusOperation.AccessDenied => _localizer["AdImportFailedWithReason", _localizer["AccessDenied"]],

            _ => throw new InvalidEnumArgumentException(),
        };

        await _notificationService.AddNotification(new()
        {
            Type = notificationType,
            ToUsers = recipients,
            Description = description
        });

        // The exception is rethrown only after the failure notice is saved, so recipients are told
        // and the job runner still sees the failure.
        if (result.Status == Shared.Operations.StatusOperation.Exception)
        {
            throw result.Exception!;
        }
    }

    private async Task<Guid[]> GetNotificationRecipients(CancellationToken token)
    {
        // Recipients are the users holding the edit permission of the admin users submodule.
        List<string> RequredPermissions =
        [
            PermissionKeysHelper.GenerateKey(AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsEditKey)
        ];
        
        PermissionKeys permissionKeys = PermissionKeys.Create([.. RequredPermissions]);

        var notifyRecipients = await _accessEvaluationService.GetPermittedUsersAsync(permissionKeys, token);

        // Each id is parsed with the Guid string constructor, which throws FormatException for a
        // malformed id; that fails the job before any notification is sent.
        return notifyRecipients
            .Select(userId => new Guid(userId))
            .ToArray();
    }
}
