/*
 * Builds a fixed catalogue of permission keys for the enterprise edition and answers questions
 * about it. Each module's rule constants are turned into keys by the base class's
 * ConstructPermissionKeys with PermissionKeysHelper.GenerateKey. The constructor merges them
 * through GetPermissions and indexes them by module, and later lookups read only that index. A
 * user's permissions are their database permissions from the base class plus a fixed default set.
 * The "Basic" role is narrowed by substring rules on the keys, and access rules that grant a given
 * key to a user are found through the access policy service and the database context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Core.Security.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Core.AccessRules.Permissions.BasePermission;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Models;

namespace WelveLia.Services.Core.AccessRules.Permissions
{
    /// <summary>
    /// Overrides the base permission service with a catalogue built in code; _dbContext and
    /// _accessPolicyService come from the base constructor.
    /// </summary>
    public class EnterprisePermissionService : BasePermissionService
    {
        /// <summary>
        /// Maps a module name, as reported by GetPermissionObject().Module on each key, to the keys
        /// of that module. It is filled once in the constructor and only read afterwards.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _permissionsByModule;

        /// <summary>
        /// The base constructor runs first. GetPermissions is then called while the instance is
        /// still being built, which works because that override reads only static helpers and no
        /// instance fields.
        /// </summary>
        public EnterprisePermissionService(PSDatabaseContext dbContext, IAccessPolicyService accessPolicyService) : base(dbContext, accessPolicyService)
        {
            // GroupBy yields each module once, so ToDictionary cannot hit a duplicate key. A key
            // is filed under the module parsed from its own text, not under the helper method that
            // listed it: the process-map approval keys listed by GetProcessToolsPermissions land
            // wherever GetPermissionObject places them.
            _permissionsByModule = GetPermissions()
                .GroupBy(p => p.GetPermissionObject().Module)
                .ToDictionary(g => g.Key, g => g.ToHashSet());
        }

        /// <summary>
        /// Returns the full enterprise catalogue. It does not include the keys from
        /// GetDefaultPermissions unless a module helper also lists them.
        /// </summary>
        public override List<string> GetPermissions()
        {
            // A HashSet keeps each generated key only once, even if two helpers produce the same
            // string. The order of the returned list should not be relied on.
            var permission = new HashSet<string>();
            permission.AddRange(GetCorePermissions());
            permission.AddRange(GetAdminPermissions());
            permission.AddRange(GetAllocationPermissions());
            permission.AddRange(GetProcessToolsPermissions());
            permission.AddRange(GetProcessAnalyticsPermissions());
            permission.AddRange(GetTaskMiningPermissions());
            permission.AddRange(GetProcessModelingPermissions());
            return permission.ToList();
        }
        /// <summary>
        /// Scans every module's set, so a key counts no matter which module it was filed under.
        /// Unknown keys return false.
        /// </summary>
        public override bool HasPermission(string permission)
        {
            return _permissionsByModule.Values.Any(modulePermissions => modulePermissions.Contains(permission));
        }
        /// <summary>
        /// An unknown module returns false rather than throwing, and so does a known module that
        /// lacks the key.
        /// </summary>
        public override bool HasPermissionInModule(string module, string permission)
        {
            return _permissionsByModule.TryGetValue(module, out var modulePermissions) && modulePermissions.Contains(permission);
        }
        /// <summary>
        /// For a known module this yields the cached set itself, typed as a sequence. For an
        /// unknown module it yields an empty sequence, never null.
        /// </summary>
        public override IEnumerable<string> GetPermissionsByModule(string module)
        {
            return _permissionsByModule.TryGetValue(module, out var modulePermissions) ? modulePermissions : Enumerable.Empty<string>();
        }
        /// <summary>
        /// Only the exact, case-sensitive role "Basic" is filtered, and every other role gets the
        /// input sequence back unchanged. The result is a deferred LINQ query, so allPermissions is
        /// enumerated again each time the result is enumerated.
        /// </summary>
        public override IEnumerable<string> FilterPermissionsByRole(IEnumerable<string> allPermissions, string role)
        {
            if (role != "Basic") return allPermissions;

            // These are matched as plain substrings anywhere in the key, not as parsed module
            // names, and only together with the ".module." marker checked below.
            var excludeModules = new HashSet<string>
            {
                "allocation",
                "admin",
                "process-analytics",
                "process-tools",
                "task-mining"
            };

            // These are substring matches as well, so any key containing one of these texts is
            // dropped whatever its module.
            var excludeFunctions = new HashSet<string>
            {
                "process-map.history",
                "process-map.rules",
            };

            // Each of the three filters removes a key on its own. For example, a string like
            // "task-mining.module.view" contains both "task-mining" and ".module.", so the first
            // filter drops it. A string holding "task-mining" without ".module." passes the first
            // filter and is kept unless it contains an excluded function or ends with one of
            // AccessRulesConstants.ProActions.
            return allPermissions
                .Where(p => !excludeModules.Any(m => p.Contains(m) && p.Contains(".module.")))
                .Where(p => !excludeFunctions.Any(p.Contains))
                .Where(p => !AccessRulesConstants.ProActions.Any(p.EndsWith));
        }
        /// <summary>
        /// These keys are granted to every user on top of their database permissions by
        /// GetAllUserPermissions. Several of them also appear in the admin, process-tools and
        /// process-modeling lists.
        /// </summary>
        protected override IEnumerable<string> GetDefaultPermissions()
        {
            var rules = new List<CreatePermission>()
            {
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModuleNotificationsPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesLicensesProPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesLicensesProPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsArchiveProcessActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsArchiveProcessActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsApprovalApproverActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsApprovalEditorActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsHistoryActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsRulesActionsViewKey
            };
            // Uses the same key generator as the module helpers, so default keys compare equal to
            // catalogue keys built from the same constants.
            return ConstructPermissionKeys(PermissionKeysHelper.GenerateKey, rules);
        }
        /// <summary>
        /// Combines the base class's stored permissions for the user with the fixed defaults.
        /// </summary>
        public override async Task<List<string>> GetAllUserPermissions(string userId, CancellationToken cancellationToken = default)
        {
            // The base call is awaited first, and the cancellation token is passed only to it.
            // Building the defaults involves no I/O.
            var dbPermissions   = await base.GetAllUserPermissions(userId, cancellationToken);
            var defaultPermissions = GetDefaultPermissions().ToList();
            // Concat does not remove duplicates, so a key that is both stored for the user and in
            // the defaults appears twice in the list.
            return dbPermissions.Concat(defaultPermissions).ToList();
        }
        /// <summary>
        /// Core keys are notifications view plus artificial intelligence view and edit. Only view
        /// of the first two is also granted by default.
        /// </summary>
        private static IEnumerable<string> GetCorePermissions()
        {
            var rules = new List<CreatePermission>()
            {
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModuleNotificationsPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey
                };
            return ConstructPermissionKeys(PermissionKeysHelper.GenerateKey, rules);
        }
        /// <summary>
        /// The admin catalogue covers view and edit pairs for the users, roles, groups, licenses,
        /// settings and similar submodules, plus the audit-log archive execute key. The "Basic"
        /// filter removes these keys when they carry the ".module." marker.
        /// </summary>
        private static IEnumerable<string> GetAdminPermissions()
        {
            var rules = new List<CreatePermission>()
            {
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesRolesPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesRolesPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesGroupsPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesLicensesProPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesLicensesProPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesLogsPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesLogsFunctionArchiveAuditLogExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesSecurityRulesPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesSecurityRulesPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesModifiersAuditPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesUserConnectorPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesUserConnectorPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesSettingsPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesSettingsPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsEditKey
                };
            return ConstructPermissionKeys(PermissionKeysHelper.GenerateKey, rules);
        }
        /// <summary>
        /// Besides the process-tools submodules, this also lists the process-map approval execute
        /// keys and the process registry keys. Grouping is by each key's parsed module, so those
        /// are not necessarily filed under process tools.
        /// </summary>
        private static IEnumerable<string> GetProcessToolsPermissions()
        {
            var rules = new List<CreatePermission>()
            {
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesCatalogTagsPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsCreateKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsCreateKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsApprovalApproverActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsApprovalEditorActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessRegistryPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesStoragePrefixModuleActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey,


            };
            return ConstructPermissionKeys(PermissionKeysHelper.GenerateKey, rules);
        }
        /// <summary>
        /// Only the view and edit pair for the allocation module.
        /// </summary>
        private static IEnumerable<string> GetAllocationPermissions()
        {
            var rules = new List<CreatePermission>()
            {
                AccessRulesConstants.PermissionsKeys.ModuleAllocationPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleAllocationPrefixModuleActionsEditKey
                };
            return ConstructPermissionKeys(PermissionKeysHelper.GenerateKey, rules);
        }
        /// <summary>
        /// Module view plus the create action on the business processes function.
        /// </summary>
        private static IEnumerable<string> GetProcessAnalyticsPermissions()
        {
            var rules = new List<CreatePermission>()
            {
                AccessRulesConstants.PermissionsKeys.ModuleProcessAnalyticsPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessAnalyticsFunctionsBusinessProcessesActionsCreateKey
                };
            return ConstructPermissionKeys(PermissionKeysHelper.GenerateKey, rules);
        }
        /// <summary>
        /// Module view plus the many task-mining function actions, each listed once with the single
        /// action it allows.
        /// </summary>
        private static IEnumerable<string> GetTaskMiningPermissions()
        {
            var rules = new List<CreatePermission>()
            {
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderProjectsActionsCreateKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsTaskRecordSeriesActionsCreateKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsWorkingProgramActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsAnalyticsActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderOsnLinkActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsDataCollectionModeActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderLinkActionsCreateKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderArchiveActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsEpochsActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsActivityEventsActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsOperationsActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsProcessesActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsEmployeesActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsAutomationActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsAutomationCandidatesActionsCreateKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsAutomationCandidatesActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsRpaTzExportActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsModelHealthActionsEditKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsModelTrainingActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleTaskMiningFunctionsWorkingTimeActionsEditKey

                };
            return ConstructPermissionKeys(PermissionKeysHelper.GenerateKey, rules);
        }
        /// <summary>
        /// Process-map keys, including history and rules view. The "Basic" filter strips those two
        /// through the "process-map.history" and "process-map.rules" substrings, even though they
        /// are also in the default set.
        /// </summary>
        private static IEnumerable<string> GetProcessModelingPermissions()
        {
            var rules = new List<CreatePermission>()
            {
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapPrefixModuleActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsHistoryActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsRulesActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsArchiveProcessActionsViewKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsArchiveProcessActionsExecuteKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsSpacesActionsCreateKey,
                AccessRulesConstants.PermissionsKeys.ModuleProcessMapFunctionsExportTemplatesActionsEditKey
            };
            return ConstructPermissionKeys(PermissionKeysHelper.GenerateKey, rules);
        }

        /// <summary>
        /// Finds the access rules that both include the user and carry the given permission key,
        /// and returns each rule's id and name.
        /// </summary>
        public override async Task<IReadOnlyCollection<IdTitleDto<Guid>>> SearchAccessRulesByUserAndPermission(string userId, string permissionKey, CancellationToken cancellationToken = default)
        {
            // The rule set comes from the policy service, not from this class's catalogue. A user
            // in no rules gives an empty id set and so an empty result.
            var rules   = await _accessPolicyService.GetRulesWhichIncludeUser<AccessRule>(userId, cancellationToken);
            // The ids are collected into a set so that the Contains call below can be translated
            // by Entity Framework into a membership test in the query.
            var ruleIds = rules.Select(p => p.Id).ToHashSet();

            // The key must match exactly. Reading p.AccessRule.Name in the projection makes the
            // query join to the rule to get its name, and the call honours the cancellation token.
            return await _dbContext.AccessRulePermissions
                .Where(p => p.PermissionKey == permissionKey && ruleIds.Contains(p.AccessRuleId))
                .Select(p => new IdTitleDto<Guid>(p.AccessRuleId, p.AccessRule.Name))
                .ToArrayAsync(cancellationToken);
        }
    }
}
