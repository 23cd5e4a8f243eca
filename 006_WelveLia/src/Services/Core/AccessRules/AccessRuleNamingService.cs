/*
 * Builds lookup tables that turn access-rule permission keys, module names and resource types into
 * display text, module groupings and sort order. The constructor fills five dictionaries once. Two
 * hold strings localized through the injected localizer, and the other three are taken as returned
 * from AccessRulesConstants. The public methods only read those dictionaries: the single-key
 * getters return an empty string or zero for an unknown key, and the GetAll methods hand out the
 * stored dictionaries. Localized text is resolved during construction, so display names follow the
 * culture the localizer used then, not when a getter is called.
 */
using Microsoft.Extensions.Localization;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using static WelveLia.Shared.Constants.AccessRulesConstants;

namespace WelveLia.Services.Core.AccessRules
{
    /// <summary>
    /// After construction every getter is a plain dictionary read. Results depend only on the
    /// tables built in the constructor and on any changes callers make through the dictionaries
    /// returned by the GetAll methods.
    /// </summary>
    public class AccessRuleNamingService : IAccessRuleNamingService
    {
        /// <summary>
        /// Used only while the constructor builds the two localized tables. The getters never call
        /// it, so a later culture change does not alter the names they return.
        /// </summary>
        private readonly IStringLocalizer<SharedResource> _localizer;

        /// <summary>
        /// Maps each generated permission key to its localized label. SetPermissionKeysDisplayNames
        /// fills it, and both GetPermissionKeyDisplayNameByPermissionKey and GetAllPermissionKeys
        /// read it.
        /// </summary>
        private readonly Dictionary<string, string> _permissionKeysDisplayNames;

        /// <summary>
        /// Maps bare module, submodule and function identifiers such as "process-map" or "spaces"
        /// to localized labels. It is one flat table, so all three kinds share a single key space.
        /// They differ only in the resource key used to fetch their text.
        /// </summary>
        private readonly Dictionary<string, string> _modulesAndFunctionsDisplayNames;

        /// <summary>
        /// Maps permission keys to the module they are grouped under. Both
        /// GetPermissionModuleNameByPermissionKey and GetAllModules read it, so GetAllModules
        /// returns this key-to-module map rather than a list of modules.
        /// </summary>
        private readonly Dictionary<string, string> _permissionKeysModuleNames;

        /// <summary>
        /// Sort positions keyed by module name. A lookup for a module that is not present yields 0.
        /// </summary>
        private readonly Dictionary<string, int> _modulesDisplayOrders;

        /// <summary>
        /// Maps each resource type to its parent module name. It is exposed only as a whole,
        /// through GetAllResourceTypesWithParentModuleNames.
        /// </summary>
        private readonly Dictionary<AccessRuleResourceType, string> _resourceTypesWithParentModuleNames;


        /// <summary>
        /// Everything is built up front, so any failure while filling the tables surfaces as an
        /// exception from the constructor rather than from a later lookup. A duplicate key in one
        /// of the initializers is one such failure.
        /// </summary>
        public AccessRuleNamingService(IStringLocalizer<SharedResource> localizer)
        {
            // Must be assigned before the two instance Set methods run, because both index into
            // _localizer. The three static Set methods do not use it, so their order relative to
            // each other does not matter.
            _localizer = localizer;
            _modulesDisplayOrders = SetModulesDisplayOrders();
            _modulesAndFunctionsDisplayNames = SetModulesAndFunctionsDisplayNames();
            _permissionKeysDisplayNames = SetPermissionKeysDisplayNames();
            _permissionKeysModuleNames = SetPermissionKeysModuleNames();
            _resourceTypesWithParentModuleNames = SetResourceParentModuleNames();
        }

        /// <summary>
        /// Returns the module a permission key belongs to, or an empty string when the key is
        /// unknown. A null argument is not guarded against, so Dictionary.TryGetValue throws
        /// ArgumentNullException for it.
        /// </summary>
        public string GetPermissionModuleNameByPermissionKey(string permissionKey)
        {
            // The bool result of TryGetValue is ignored. On a miss the out value is left null, and
            // the next line turns that into the return value.
            _permissionKeysModuleNames.TryGetValue(permissionKey, out string? result);
            // The ?? operator maps a miss to an empty string. Callers therefore cannot tell an
            // unknown key from one that is mapped to an empty string.
            return result ?? String.Empty;
        }

        /// <summary>
        /// Uses the same lookup pattern as the module getter, but over the localized label table.
        /// The argument must be in the form produced by PermissionKeysHelper.GenerateKey, because
        /// the table is keyed by that form and not by the raw constant. A null key throws.
        /// </summary>
        public string GetPermissionKeyDisplayNameByPermissionKey(string permissionKey)
        {
            _permissionKeysDisplayNames.TryGetValue(permissionKey, out string? result);
            return result ?? String.Empty;
        }

        /// <summary>
        /// Resolves the label for a bare identifier from the flat modules-and-functions table. For
        /// example, "spaces" returns whatever the localizer produced for "function:spaces" at
        /// construction. An identifier that is not listed returns an empty string, and so does a
        /// prefixed one such as "module:admin".
        /// </summary>
        public string GetUnitDisplayName(string module)
        {
            _modulesAndFunctionsDisplayNames.TryGetValue(module, out string? result);
            return result ?? String.Empty;
        }

        /// <summary>
        /// Returns the stored permission-key-to-module dictionary itself. Adding or removing
        /// entries through the returned reference also changes what
        /// GetPermissionModuleNameByPermissionKey returns on this instance.
        /// </summary>
        public Dictionary<string, string> GetAllModules()
        {
            return _permissionKeysModuleNames;
        }

        /// <summary>
        /// Returns the stored label dictionary itself. Changes made through it are seen by
        /// GetPermissionKeyDisplayNameByPermissionKey, just as with GetAllModules.
        /// </summary>
        public Dictionary<string, string> GetAllPermissionKeys()
        {
            return _permissionKeysDisplayNames;
        }

        /// <summary>
        /// Returns the module's sort position, or 0 when the module is missing, because TryGetValue
        /// sets the out int to its default. A module configured with order 0 looks the same as an
        /// unknown one. A null module name throws.
        /// </summary>
        public int GetModuleDisplayOrder(string module)
        {
            _modulesDisplayOrders.TryGetValue(module, out int result);
            return result;
        }

        /// <summary>
        /// Returns the stored dictionary itself. There is no per-type lookup method, so callers
        /// look up resource types in the returned map.
        /// </summary>
        public Dictionary<AccessRuleResourceType, string> GetAllResourceTypesWithParentModuleNames()
        {
            return _resourceTypesWithParentModuleNames;
        }

        /// <summary>
        /// Each entry pairs a permission constant with its label. The key comes from
        /// PermissionKeysHelper.GenerateKey applied to the constant's value. The localizer is
        /// indexed with nameof of the constant, which is its identifier text, fixed at compile
        /// time. Renaming a constant therefore changes the resource key it needs, even if its value
        /// stays the same.
        /// </summary>
        private Dictionary<string, string> SetPermissionKeysDisplayNames()
        {
            // The collection initializer adds entries one by one with Add. If GenerateKey yields
            // the same key for two constants, the constructor throws ArgumentException. Each
            // result of the _localizer indexer is converted to a string here, which freezes the
            // text in the culture used at this moment.
            return new()
            {
                //--- 2-й уровень (меню управления администрированием системы)
                // Управление Пользователями
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsEditKey)] },

                // Управление Ролями
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesRolesPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesRolesPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesRolesPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesRolesPrefixModuleActionsEditKey)] },

                // Управление Группами Пользователей
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesGroupsPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesGroupsPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey)] },

                // Управление Лицензиями
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey)] },

                // Управление Журналами
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesLogsPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesLogsPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesLogsFunctionArchiveAuditLogExecuteKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesLogsFunctionArchiveAuditLogExecuteKey)] },

                // Управление Правилами Доступа
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesSecurityRulesPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesSecurityRulesPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesSecurityRulesPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesSecurityRulesPrefixModuleActionsEditKey)] },

                // Журнал изменений пользователей
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesModifiersAuditPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesModifiersAuditPrefixModuleActionsViewKey)] },

                // Управление Подключенными Пользователями
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesUserConnectorPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesUserConnectorPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesUserConnectorPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesUserConnectorPrefixModuleActionsEditKey)] },

                // Управление Системными Настройками
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesSettingsPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesSettingsPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesSettingsPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesSettingsPrefixModuleActionsEditKey)] },

                // Управление Правилами Записи
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey)] },

                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsEditKey)] },


                //Карта процессов
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessMapPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessMapPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessMapFunctionsSpacesActionsCreateKey), _localizer[nameof(PermissionsKeys.ModuleProcessMapFunctionsSpacesActionsCreateKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessMapFunctionsExportTemplatesActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleProcessMapFunctionsExportTemplatesActionsEditKey)] },

                //Бизнес реестр
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessRegistryPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessRegistryPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsEditKey)] },

                //Инструменты процессов
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesCatalogTagsPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesCatalogTagsPrefixModuleActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsCreateKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsCreateKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsCreateKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsCreateKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesStoragePrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleProcessToolsSubModulesStoragePrefixModuleActionsEditKey)] },

                //Автоматизация
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAllocationPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleAllocationPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAllocationPrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleAllocationPrefixModuleActionsEditKey)] },

                //Аналитика процессов
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessAnalyticsPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleProcessAnalyticsPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessAnalyticsFunctionsBusinessProcessesActionsCreateKey), _localizer[nameof(PermissionsKeys.ModuleProcessAnalyticsFunctionsBusinessProcessesActionsCreateKey)] },

                //Аналитика задач
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningPrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningPrefixModuleActionsViewKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderProjectsActionsCreateKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderProjectsActionsCreateKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecordSeriesActionsCreateKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecordSeriesActionsCreateKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsWorkingProgramActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsWorkingProgramActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsAnalyticsActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsAnalyticsActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderOsnLinkActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderOsnLinkActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsDataCollectionModeActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsDataCollectionModeActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderLinkActionsCreateKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderLinkActionsCreateKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderArchiveActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderArchiveActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsEpochsActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsEpochsActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsActivityEventsActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsActivityEventsActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsOperationsActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsOperationsActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsProcessesActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsProcessesActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsEmployeesActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsEmployeesActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsAutomationActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsAutomationActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsAutomationCandidatesActionsCreateKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsAutomationCandidatesActionsCreateKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsAutomationCandidatesActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsAutomationCandidatesActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsRpaTzExportActionsExecuteKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsRpaTzExportActionsExecuteKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsModelHealthActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsModelHealthActionsEditKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsModelTrainingActionsExecuteKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsModelTrainingActionsExecuteKey)] },
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsWorkingTimeActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleTaskMiningFunctionsWorkingTimeActionsEditKey)] },
                //Ядро
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey), _localizer[nameof(PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey)]},
                { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey), _localizer[nameof(PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey)]}
                
            };
        }

        /// <summary>
        /// Builds the flat identifier-to-label table. Each localizer key is the identifier with a
        /// kind prefix, while the dictionary key stays unprefixed. The link between a label and its
        /// resource entry therefore rests only on the local helpers below.
        /// </summary>
        private Dictionary<string, string> SetModulesAndFunctionsDisplayNames()
        {
            // The three local functions only prepend a kind marker. For example,
            // FormatModule("admin") gives "module:admin" and FormatSubmodule("storage") gives
            // "submodule:storage". The prefix affects only the resource lookup, never the
            // dictionary key.
            string FormatModule(string module) => "module:" + module;
            string FormatFunc(string function) => "function:" + function;
            string FormatSubmodule(string submodule) => "submodule:" + submodule;
            // Keys are unprefixed, so an identifier can appear only once across modules,
            // submodules and functions together. Adding a function that shares a name with an
            // existing submodule would make Add throw during construction. The table is flat and
            // records no parent-child relation between its entries.
            return new()
            {
                //Карта процессов
                { "process-map", _localizer[FormatModule("process-map")] },
                    { "spaces", _localizer[FormatFunc("spaces")] },
                    { "task-recorder-project", _localizer[FormatFunc("task-recorder-project")] },
                    { "task-record-series", _localizer[FormatFunc("task-record-series")] },
                    { "business-processes", _localizer[FormatFunc("business-processes")] },
                    { "departments", _localizer[FormatFunc("departments")] },
                    { "automation-candidates", _localizer[FormatFunc("automation-candidates")] },
                //Бизнес реестр
                { "process-registry", _localizer[FormatModule("process-registry")] },
                    //Автоматизация
                { "allocation", _localizer[FormatModule("allocation")] },
                //Аналитика процессов
                { "process-analytics", _localizer[FormatModule("process-analytics")] },
                //Инструменты процессов
                { "process-tools", _localizer[FormatModule("process-tools")] },
                //Аналитика задач
                { "task-mining", _localizer[FormatModule("task-mining")] },
                {"admin", _localizer[FormatModule("admin")] },
                { "approval", _localizer[FormatSubmodule("approval")] },
                { "catalogs", _localizer[FormatSubmodule("catalogs")] },
                { "business-structure", _localizer[FormatSubmodule("business-structure")] },
                { "licenses", _localizer[FormatSubmodule("licenses")] },
                { "external-links", _localizer[FormatSubmodule("external-links")] },
                { "storage", _localizer[FormatSubmodule("storage")] },
                { "templates", _localizer[FormatSubmodule("templates")] },
                { "property-matrices", _localizer[FormatSubmodule("property-matrices")] },
                { "artificial-intelligence", _localizer[FormatSubmodule("artificial-intelligence")] }
            };
        }

        /// <summary>
        /// Словарь ключи для прав(как они задаются разработчиком, в константах) - Модуль. 
        /// Тот же класс что и ключи для прав, но используется для группирования прав по модулям в отображении
        /// </summary>
        private static Dictionary<string, string> SetPermissionKeysModuleNames()
        {
            // The dictionary is stored exactly as AccessRulesConstants returns it, with no
            // localization or filtering here. Whatever it contains is what this service serves.
            return AccessRulesConstants.GetPermissionKeysModuleNames();
        }

        private static Dictionary<string, int> SetModulesDisplayOrders()
        {
            // Like the other two non-localized loaders, this needs no instance state, so it can
            // run at any point in the constructor. The result is kept exactly as returned.
            return AccessRulesConstants.GetModulesDisplayOrders();
        }

        private static Dictionary<AccessRuleResourceType, string> SetResourceParentModuleNames()
        {
            // Same pattern as the other static loaders: the result is stored as returned, and the
            // resource-type keys come from the AccessRuleResourceType enum rather than from
            // strings.
            return AccessRulesConstants.GetResourceParentModuleNames();
        }
        


    }
}
