/*
 * Writes security audit records for the results of importing directory groups or users. Each
 * public method takes per-entry outcomes and logs one combined Info record for all successful
 * creations, then one for all successful updates, then one Warn record per entry whose result
 * holds an exception. Every record goes through SendAudit, which joins names and ids into
 * comma-separated strings and picks the audit service's log method by importance. Calls are
 * awaited in turn, so records are written in that order.
 */
using System.Collections.Generic;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Infrastructure.Identity;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using System.Text.Json.Nodes;
using System.Linq;
using System;
using System.Threading.Tasks;
using WelveLia.SerializationTypes;
using WelveLia.DTOs.Core.Identity.UserGroup;
using WelveLia.Shared.Operations;

namespace WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers.Helpers
{
    public class ImportAuditHelper
    {
        private ISecurityAuditService _securityAuditService;

        public ImportAuditHelper(ISecurityAuditService securityAuditService)
        {
            this._securityAuditService = securityAuditService;
        }
        /// <summary>
        /// With an empty list this logs nothing and returns a completed task, so callers can pass
        /// batches that may be empty. Only the exact string "Success" maps to a successful result;
        /// any other value, such as "Failed", is recorded as failed.
        /// </summary>
        private Task SendAudit(
            List<(string ObjectId, string ObjectName)> list,
            string changedParameterName,
            SecurityLoggableAction actionAudit,
            ImportanceLevel levelAudit,
            string operationObject,
            string operationResult,
            string? message = null)
        {

            if (list.Any())
            {
                // Aggregate without a seed throws on an empty sequence, which the Any check
                // prevents; for [("1","A"),("2","B")] names is "A, B" and ids is "1, 2".
                var names = list.Select(x => x.ObjectName).Aggregate((a, b) => a + ", " + b);
                var ids = list.Select(x => x.ObjectId).Aggregate((a, b) => a + ", " + b);

                // The joined ids become the resource id, and the joined names go into the payload
                // under the caller's key, such as GroupNames or UserNames.
                var args = new SecurityLogArguments<SecurityLoggableAction>
                {
                    Action = actionAudit,
                    ActionResult = operationResult == "Success" ? AuditOperationResult.Success : AuditOperationResult.Failed,
                    Resource = operationObject,
                    ResourceId = ids,
                    Message = message,
                    Payload = new Dictionary<string, object?> {{changedParameterName, names }}
                };

                switch (levelAudit)
                {
                    case  ImportanceLevel.Info:
                        return _securityAuditService.LogInfo(args);
                    case  ImportanceLevel.Error:
                        return _securityAuditService.LogError(args);
                    // Warn, and any level other than Info or Error, is logged as a warning.
                    default:
                        return _securityAuditService.LogWarning(args);
                }

                
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Successes are identified by the SID and name on the returned UserGroupDto, read only for
        /// entries with Success status.
        /// </summary>
        public async Task AuditImportGroupResult(Dictionary<IActiveDirectoryData, (TypeOperationResult Type, IOperationResult<UserGroupDto> Result)> importGroups)
        {
            var successCreating = importGroups
                .Where(x => x.Value.Type == TypeOperationResult.New && x.Value.Result.Status == StatusOperation.Success)
                .Select(x => (x.Value.Result.Result.ActiveDirectorySid, x.Value.Result.Result.Name)).ToList();


            await this.SendAudit(
                    successCreating,
                    "GroupNames",
                    SecurityLoggableAction.GroupCreatedAD,
                    ImportanceLevel.Info,
                    "user-group",
                    "Success"
                );

            var successUpdating = importGroups
                .Where(x => x.Value.Type == TypeOperationResult.Update && x.Value.Result.Status == StatusOperation.Success)
                .Select(x => (x.Value.Result.Result.ActiveDirectorySid,x.Value.Result.Result.Name)).ToList();
            
            
            await this.SendAudit(
                successUpdating,
                "GroupNames",
                SecurityLoggableAction.GroupEditedAD,
                ImportanceLevel.Info,
                "user-group",
                "Success"
            );

            // Only entries with Exception status count as failures, so entries with any other
            // non-Success status produce no record. The SID and name come from the dictionary key
            // rather than the result.
            var failOperations = importGroups
                .Where(x => x.Value.Result.Status == StatusOperation.Exception)
                .Select(x => (x.Key.Sid, x.Key.Name, x.Value.Type, x.Value.Result.Exception.Message)).ToList();

            // Each failure gets its own Warn record, reusing the create or edit action, so a
            // failed creation is logged as GroupCreatedAD with a Failed result and its exception
            // message.
            foreach (var failOp in failOperations)
            {
                await this.SendAudit(
                    new (){(failOp.Sid, failOp.Name)},
                    "GroupNames",
                    failOp.Type == TypeOperationResult.New ? SecurityLoggableAction.GroupCreatedAD : SecurityLoggableAction.GroupEditedAD,
                    ImportanceLevel.Warn,
                    "user-group",
                    "Failed",
                    failOp.Message
                );
            }
        }

        /// <summary>
        /// Same flow as the group method, but successes are identified by the user's Id and
        /// UserName, under the "User" resource.
        /// </summary>
        public async Task AuditImportUsersResult(Dictionary<IActiveDirectoryData, (TypeOperationResult Type, IOperationResult<ApplicationUser> Result)> importUsers)
        {
            var successCreating = importUsers
                .Where(x => x.Value.Type == TypeOperationResult.New && x.Value.Result.Status == StatusOperation.Success)
                .Select(x => (x.Value.Result.Result.Id, x.Value.Result.Result.UserName)).ToList();
            
            await this.SendAudit(
                    successCreating,
                    "UserNames",
                    SecurityLoggableAction.NewUsersImportedFromAD,
                    ImportanceLevel.Info,
                    "User",
                    "Success"
                );

            var successUpdating = importUsers
                .Where(x => x.Value.Type == TypeOperationResult.Update && x.Value.Result.Status == StatusOperation.Success)
                .Select(x => (x.Value.Result.Result.Id, x.Value.Result.Result.UserName)).ToList();
            
            
            await this.SendAudit(
                successUpdating,
                "UserNames",
                SecurityLoggableAction.UsersUpdatedFromAD,
                ImportanceLevel.Info,
                "User",
                "Success"
            );
            
            var failOperations = importUsers
                .Where(x => x.Value.Result.Status == StatusOperation.Exception)
                .Select(x => (x.Key.Sid, x.Key.Name, x.Value.Type, x.Value.Result.Exception.Message)).ToList();

            // Any type other than New, not only Update, is logged with UsersUpdatedFromAD.
            foreach (var failOp in failOperations)
            {
                await this.SendAudit(
                    new (){ (failOp.Sid, failOp.Name) },
                    "UserNames",
                    failOp.Type == TypeOperationResult.New ? SecurityLoggableAction.NewUsersImportedFromAD : SecurityLoggableAction.UsersUpdatedFromAD,
                    ImportanceLevel.Warn,
                    "User",
                    "Failed",
                    failOp.Message
                );
            }
        }
    }
}
