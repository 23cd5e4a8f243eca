/*
 * Creates, updates, deletes and enables or disables access rules through the unit of work,
 * wrapping each change in an explicit transaction that is rolled back and rethrown on any failure.
 * Requested permission keys pass through AccessRulesConstants.WithRequiredPermissionKeys and are
 * filtered by PermissionChecker. Every referenced resource is checked for existence through
 * AccessRulesQueryService, which receives both the main and the AI database contexts. After a
 * successful commit, each mutating method calls EnsureNotifyToUpdateProfiles, which broadcasts a
 * SignalR profile-change event unless a setting reports security rules as disabled.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Security;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Infrastructure.Repositories.Specifications.SecurityRules;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Constants;
using WelveLia.AI.Persistence;

namespace WelveLia.Services.Core.AccessRules;

/// <summary>
/// Uses primary-constructor dependencies; the two database contexts are used only as arguments to
/// AccessRulesQueryService.CheckResourceExist, and userName is only consumed by Update.
/// </summary>
public class AccessRulesCommandService(
    IStringLocalizer<SharedResource> localizer,
    ILogger<AccessRulesCommandService> logger,
    IUnitOfWork unitOfWork,
    IDateTimeProvider timeProvider,
    ISettingsService settingsService,
    SignalRService signalRService,
    PSDatabaseContext dbContext,
    AiDbContext aiDbContext)
    : IAccessRulesCommandService
{
    public async Task<Guid> Create(AccessRuleDto accessRuleDto, string userName, CancellationToken cancellationToken)
    {
        // Name uniqueness is checked before any transaction opens, so a duplicate name ends the
        // call with a ValidationException and nothing is written or rolled back.
        var isExistSecurityRule = await unitOfWork.AccessRules.
            AnyAsync(a => a.Name == accessRuleDto.Name, cancellationToken);

        if (isExistSecurityRule)
        {
            throw new ValidationException(localizer["SecurityRuleNameAlreadyExists"]);
        }

        logger.LogInformation("Добавление нового правила безопасности {name}", accessRuleDto.Name);

        // AccessRuleType is fixed to Positive here whatever the DTO holds.
        var accessRule = new AccessRule
        {
            Name = accessRuleDto.Name,
            Description = accessRuleDto.Description,
            AccessRuleType = SecurityRuleType.Positive,
            UserFilters = accessRuleDto.UserFilters,
            Enable = accessRuleDto.Enable,
            DateCreated = timeProvider.UtcNow,
            DateModified = timeProvider.UtcNow,
        };

        await unitOfWork.BeginTransactionAsync(cancellationToken);

        try
        {
            var validPermissions = new List<AccessRulePermission>();
            // Keys whose permission object PermissionChecker does not recognise are skipped
            // silently rather than rejecting the request.
            foreach (var permission in AccessRulesConstants
                         .WithRequiredPermissionKeys(accessRuleDto.PermissionKeys))
            {
                if (!PermissionChecker.DoesPermissionExistInKeys(permission.GetPermissionObject()))
                    continue;

                var rolePermission = new AccessRulePermission
                {
                    PermissionKey = permission
                };

                validPermissions.Add(rolePermission);
            }

            accessRule.Permissions.AddRange(validPermissions);

            var accessRuleResources = new List<AccessRuleResource>();
            // A single missing resource throws inside the try block, so the catch rolls back and
            // the whole rule is rejected, not just that resource.
            foreach (var resourceAccess in accessRuleDto.Resources)
            {
                if (!await AccessRulesQueryService.CheckResourceExist(unitOfWork, dbContext, aiDbContext,
                        resourceAccess.Type, resourceAccess.ResourceId, cancellationToken))
                    throw new BusinessValidationException(localizer["ResourceNotFound"]);

                var accessRuleResource = new AccessRuleResource
                {
                    AccessRuleResourceType = resourceAccess.Type,
                    ResourceId = resourceAccess.ResourceId,
                    Role = resourceAccess.Role
                };

                accessRuleResources.Add(accessRuleResource);
            }

            accessRule.ResourceAccesses.AddRange(accessRuleResources);

            // The rule goes to the repository as one graph together with the permissions and
            // resource accesses attached above.
            await unitOfWork.AccessRules.AddAsync(accessRule, cancellationToken);

            await unitOfWork.CommitTransactionAsync(cancellationToken);

            // The notification runs inside the try after the commit, so if it throws, the catch
            // still logs, calls rollback and rethrows even though the rule is already committed.
            await EnsureNotifyToUpdateProfiles(cancellationToken);
        }
        catch
        {
            logger.LogError("Ошибка при добавление нового правила безопасности {name}", accessRuleDto.Name);

            await unitOfWork.RollbackTransactionAsync(cancellationToken);

            throw;
        }

        logger.LogInformation("Добавление нового правила безопасности {name} завершилось успешно", accessRuleDto.Name);

        return accessRule.Id;
    }

    public async Task Update(Guid id, AccessRuleDto accessRuleDto, string userName, CancellationToken cancellationToken)
    {

        // Permissions and resource accesses must be loaded, because the diffing below compares
        // against the stored collections.
        var spec = new AccessRuleSpec()
            .WithWhere(x => x.Id == id)
            .WithPermissionsAndResourceAccesses();

        logger.LogInformation("Обновление правила безопасности {name}", accessRuleDto.Name);

        // A missing rule throws before the transaction begins, so there is nothing to roll back.
        var existingAccessRule = await unitOfWork.AccessRules
                                     .GetBySpecAsync(spec, cancellationToken)
                                 ?? throw new NotFoundException(localizer["SecurityRuleNotFound"]);



        await unitOfWork.BeginTransactionAsync(cancellationToken);

        try
        {
            // The helper updates the rule's own fields with the current time and userName; the
            // permission and resource collections are reconciled separately below.
            AccessRulesHelper.UpdateAccessRuleStructure(existingAccessRule, accessRuleDto, timeProvider.UtcNow, userName, accessRuleDto.UserFilters);

            var existingPermissionKeys = existingAccessRule.Permissions.Select(x => x.PermissionKey).ToList();
            var targetPermissionKeys = AccessRulesConstants.WithRequiredPermissionKeys(accessRuleDto.PermissionKeys);

            // Example: stored keys {A, B} and target keys {B, C} give permissionsToAdd = {C} and
            // permissionsToRemove = {A}, while B is left untouched.
            var permissionsToAdd = targetPermissionKeys
                .Except(existingPermissionKeys)
                .ToArray();

            var permissionsToRemove = existingPermissionKeys
                .Except(targetPermissionKeys)
                .ToArray();


            // Only new keys are validated: a stored key that PermissionChecker would reject is
            // kept as long as it is still in the target set.
            foreach (string permission in permissionsToAdd)
            {
                var isExistPermissionKey =
                    PermissionChecker.DoesPermissionExistInKeys(permission.GetPermissionObject());
                if (isExistPermissionKey)
                {
                    existingAccessRule.Permissions.Add(new AccessRulePermission()
                    {
                        PermissionKey = permission
                    });
                }
            }

            existingAccessRule.Permissions.RemoveAll(p => permissionsToRemove.Contains(p.PermissionKey));

            // The snapshot is taken before any additions, so lookups below see only rows that were
            // already stored, never the ones queued in resourceAccessesToAdd.
            var existingResourceAccesses = existingAccessRule.ResourceAccesses.ToArray();
            List<AccessRuleResource> resourceAccessesToAdd = new List<AccessRuleResource>();
            // Existence checks run for every requested resource, including ones already attached,
            // so a resource deleted elsewhere makes the whole update fail.
            foreach (var resourceAccess in accessRuleDto.Resources)
            {
                if (!await AccessRulesQueryService.CheckResourceExist(unitOfWork, dbContext, aiDbContext,
                        resourceAccess.Type, resourceAccess.ResourceId, cancellationToken))
                    throw new BusinessValidationException(localizer["ResourceNotFound"]);

                // Rows are matched by the (ResourceId, type) pair. Example: a stored row (R1, type
                // X, role Read) and a requested (R1, X, Edit) changes only the role to Edit
                // without adding a row.
                var targetResourceAccess = existingResourceAccesses.FirstOrDefault(
                    x => x.ResourceId == resourceAccess.ResourceId
                         && x.AccessRuleResourceType == resourceAccess.Type);

                if (targetResourceAccess is null)
                {
                    var newAccessRuleResource = new AccessRuleResource
                    {
                        ResourceId = resourceAccess.ResourceId,
                        AccessRuleResourceType = resourceAccess.Type,
                        Role = resourceAccess.Role,
                        AccessRuleId = existingAccessRule.Id
                    };

                    resourceAccessesToAdd.Add(newAccessRuleResource);
                }
                else
                {
                    targetResourceAccess.Role = resourceAccess.Role;
                }
            }

            // Stored pairs absent from the request are collected by Id. Removal happens before
            // AddRange, so the new rows cannot be caught by the Id filter.
            var resourceAccessesToRemoveIds = existingResourceAccesses.Where(r =>
                    !accessRuleDto.Resources.Any(x => x.Type == r.AccessRuleResourceType
                                                      && x.ResourceId == r.ResourceId))
                .Select(r => r.Id)
                .ToArray();

            existingAccessRule.ResourceAccesses.RemoveAll(x => resourceAccessesToRemoveIds.Contains(x.Id));

            existingAccessRule.ResourceAccesses.AddRange(resourceAccessesToAdd);

            // The rule is marked as updated before commit so the reconciled collections are saved
            // in the same transaction.
            unitOfWork.AccessRules.Update(existingAccessRule);

            await unitOfWork.CommitTransactionAsync(cancellationToken);
            logger.LogInformation("Обновление правила безопасности {name} завершилось успешно", accessRuleDto.Name);
            // As in Create, a failure here after the commit still triggers the rollback path and
            // rethrows.
            await EnsureNotifyToUpdateProfiles(cancellationToken);
        }
        catch
        {
            logger.LogError("Ошибка при обновлении правила безопасности {name}", accessRuleDto.Name);


            await unitOfWork.RollbackTransactionAsync(cancellationToken);

            throw;
        }

    }

    public async Task Remove(Guid id, string userName, CancellationToken cancellationToken)
    {
        // Only the rule itself is loaded, without its permissions or resource accesses.
        var spec = new AccessRuleSpec()
            .WithWhere(x => x.Id == id);

        var securityRule = await unitOfWork.AccessRules
            .GetBySpecAsync(spec, cancellationToken);

        // Logged before the null check, so a missing id is still recorded as a removal attempt.
        logger.LogInformation("Удаление правила безопасности: '{id}'", id);

        if (securityRule == null)
        {
            throw new NotFoundException(localizer["SecurityRuleNotFound"]);
        }

        await unitOfWork.BeginTransactionAsync(cancellationToken);

        try
        {
            unitOfWork.AccessRules.Remove(securityRule);

            await unitOfWork.CommitTransactionAsync(cancellationToken);

            // securityRule.Name is read from the already loaded entity, so it stays available for
            // logging after removal.
            logger.LogInformation("Удаление правила безопасности {name} завершилось успешно", securityRule.Name);

            await EnsureNotifyToUpdateProfiles(cancellationToken);
        }
        catch
        {
            logger.LogError("Ошибка при удаление правила безопасности {name}", securityRule.Name);
            await unitOfWork.RollbackTransactionAsync(cancellationToken);

            throw;
        }
    }

    public async Task UpdateStatus(Guid id, bool enable, string userName, CancellationToken cancellationToken)
    {
        var spec = new AccessRuleSpec()
            .WithWhere(x => x.Id == id)
            .WithPermissionsAndResourceAccesses();

        logger.LogInformation("Обновление статуса правила безопасности {id}", id);

        var existingSecurityRule = await unitOfWork.AccessRules
                                       .GetBySpecAsync(spec, cancellationToken)
                                   ?? throw new NotFoundException(localizer["SecurityRuleNotFound"]);

        // When the requested status already matches, the method returns without a transaction, a
        // save or a notification.
        if (existingSecurityRule.Enable == enable) return;

        await unitOfWork.BeginTransactionAsync(cancellationToken);

        try
        {
            existingSecurityRule.Enable = enable;

            unitOfWork.AccessRules.Update(existingSecurityRule);

            await unitOfWork.CommitTransactionAsync(cancellationToken);

            logger.LogInformation("Обновление статуса правила безопасности {name} завершилось успешно", existingSecurityRule.Name);

            // Clients are notified only when the status really changed and the commit succeeded.
            await EnsureNotifyToUpdateProfiles(cancellationToken);
        }
        catch
        {
            logger.LogError("Ошибка при обновлении статуса правила безопасности {name}", existingSecurityRule.Name);


            await unitOfWork.RollbackTransactionAsync(cancellationToken);

            throw;
        }
    }

    /// <summary>
    /// Public so that other callers can trigger the same broadcast; when
    /// GetSecurityRuleDisabledSettings returns true, no event is sent at all.
    /// </summary>
    public async Task EnsureNotifyToUpdateProfiles(CancellationToken cancellationToken = default)
    {
        var ruleDisabled = await settingsService.GetSecurityRuleDisabledSettings(cancellationToken);
        if (ruleDisabled) return;

        // The event carries no rule data, only the cancellation token.
        await signalRService.ProfileChangeEvent(cancellationToken);
    }
}
