using System.Collections.Generic;
using System.Linq;
using WelveLia.Shared.Enums;

namespace WelveLia.Shared.Constants;

/// <summary>
/// Константные значения для системы прав доступа
/// </summary>
public static class AccessRulesConstants
{
    /// <summary>
    /// Each field describes one permission in four parts. These are the module, the submodule (null
    /// when the key covers the whole module), either Prefix.Module or a Functions constant, and an
    /// Actions constant. Some fields pass literal strings equal to constants in Module and
    /// SubModules: "core", "admin", "modifiers-audit" and "user-connector". Changing the value of
    /// those constants does not change these fields. The maps at the bottom of the file look keys
    /// up by PermissionKeysHelper.GenerateKey of these fields. A field added here therefore has no
    /// owning module or required keys until it is entered there.
    /// </summary>
    public static class PermissionsKeys
    {
        /// <summary>
        /// Ключ разрешения доступа к отображению модуля оповещений
        /// </summary>
        public static readonly CreatePermission ModuleCoreSubModuleNotificationsPrefixModuleActionsViewKey = new("core", SubModules.Notifications, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля нейросети
        /// </summary>
        public static readonly CreatePermission ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey = new("core", SubModules.ArtificialIntelligence, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию настроек модуля нейросети
        /// </summary>
        public static readonly CreatePermission ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey = new("core", SubModules.ArtificialIntelligence, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля пользователей
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesUsersPrefixModuleActionsViewKey = new("admin", SubModules.Users, Prefix.Module, Actions.View);
        
        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля пользователей
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesUsersPrefixModuleActionsEditKey = new("admin", SubModules.Users, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля ролей
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesRolesPrefixModuleActionsViewKey = new("admin", SubModules.Roles, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля ролей
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesRolesPrefixModuleActionsEditKey = new("admin", SubModules.Roles, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля групп
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesGroupsPrefixModuleActionsViewKey = new("admin", SubModules.Groups, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля групп
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey = new("admin", SubModules.Groups, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля лицензий
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey = new("admin", SubModules.Licenses, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля лицензий
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey = new("admin", SubModules.Licenses, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля лицензий Professional
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesLicensesProPrefixModuleActionsViewKey = new("admin", SubModules.LicensesPro, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля лицензий Professional
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesLicensesProPrefixModuleActionsEditKey = new("admin", SubModules.LicensesPro, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля логов
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesLogsPrefixModuleActionsViewKey = new("admin", SubModules.Logs, Prefix.Module, Actions.View);

        /// <summary>
        /// Grants running the audit-log archive function in the logs submodule. Where the other
        /// admin keys pass Prefix.Module, this one names a Functions constant, so it is a separate
        /// grant from viewing logs. RequiredPermissionKeysByKey adds no other key for it.
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesLogsFunctionArchiveAuditLogExecuteKey = new("admin", SubModules.Logs, Functions.ArchiveAuditLog, Actions.Execute);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля правил доступа
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesSecurityRulesPrefixModuleActionsViewKey = new("admin", SubModules.AccessRules, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля правил доступа
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesSecurityRulesPrefixModuleActionsEditKey = new("admin", SubModules.AccessRules, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля изменяющих сущности
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesModifiersAuditPrefixModuleActionsViewKey = new("admin", "modifiers-audit", Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля коннектора пользователей
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesUserConnectorPrefixModuleActionsViewKey = new("admin", "user-connector", Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля коннектора пользователя
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesUserConnectorPrefixModuleActionsEditKey = new("admin", "user-connector", Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля параметров алгоритма обработки событий
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesSettingsPrefixModuleActionsViewKey = new("admin", SubModules.Settings, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля параметров алгоритма обработки событий
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesSettingsPrefixModuleActionsEditKey = new("admin", SubModules.Settings, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля правил регистрации
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey = new("admin", SubModules.RecordingRules, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля правил регистрации
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey = new("admin", SubModules.RecordingRules, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля разрешения идентификации
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsViewKey = new("admin", SubModules.IdentityResolution, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля разрешения идентификации
        /// </summary>
        public static readonly CreatePermission ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsEditKey = new("admin", SubModules.IdentityResolution, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля карты процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapPrefixModuleActionsViewKey = new(Module.ProcessMap, null, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к функции просмотра истории изменений карты процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapFunctionsHistoryActionsViewKey = new(Module.ProcessMap, null, Functions.History, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к функции просмотра правил карты процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapFunctionsRulesActionsViewKey = new(Module.ProcessMap, null, Functions.Rules, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к просмотру функции архивации процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapFunctionsArchiveProcessActionsViewKey = new(Module.ProcessMap, null, Functions.ArchiveProcess, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к функции архивации процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapFunctionsArchiveProcessActionsExecuteKey = new(Module.ProcessMap, null, Functions.ArchiveProcess, Actions.Execute);

        /// <summary>
        /// Ключ разрешения доступа к функции создания пространства карты процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapFunctionsSpacesActionsCreateKey = new(Module.ProcessMap, null, AccessRulesConstants.Functions.Spaces, AccessRulesConstants.Actions.Create);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля реестра процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessRegistryPrefixModuleActionsViewKey = new(Module.ProcessRegistry, null, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к отображению подмодуля матриц свойств реестра процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsViewKey = new(Module.ProcessRegistry, SubModules.PropertyMatrices, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию подмодуля матриц свойств реестра процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsEditKey = new(Module.ProcessRegistry, SubModules.PropertyMatrices, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к функции согласования процесса (role как согласующий)
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapFunctionsApprovalApproverActionsExecuteKey = new(Module.ProcessMap, null, Functions.ApprovalApprover, Actions.Execute);

        /// <summary>
        /// Ключ разрешения доступа к функции редактирования согласования процесса (role как редактор)
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapFunctionsApprovalEditorActionsExecuteKey = new(Module.ProcessMap, null, Functions.ApprovalEditor, Actions.Execute);

        /// <summary>
        /// Ключ разрешения доступа к разделу экспорта шаблонов процесса
        /// </summary>
        public static readonly CreatePermission ModuleProcessMapFunctionsExportTemplatesActionsEditKey = new(Module.ProcessMap, null, Functions.ExportTemplates, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля майнинга задач и процессов
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningPrefixModuleActionsViewKey = new(Module.TaskMining, null, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к созданию проекта 'Рекордер'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsTaskRecorderProjectsActionsCreateKey = new(Module.TaskMining, null, Functions.TaskRecorderProjects, Actions.Create);

        /// <summary>
        /// Ключ разрешения доступа к созданию проекта 'Серии работ'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsTaskRecordSeriesActionsCreateKey = new(Module.TaskMining, null, Functions.TaskRecordSeries, Actions.Create);

        /// <summary>
        /// Ключ разрешения доступа к редактированию проекта 'Рекордер'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsTaskRecorderActionsEditKey = new(Module.TaskMining, null, Functions.TaskRecorder, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию проекта 'Рабочие программы'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsWorkingProgramActionsEditKey = new(Module.TaskMining, null, Functions.WorkingProgram, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию проекта 'Аналитики'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsAnalyticsActionsEditKey = new(Module.TaskMining, null, Functions.Analytics, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'ссылки ОСН для записи сессий' в проекте 'Рекордер'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsTaskRecorderOsnLinkActionsEditKey = new(Module.TaskMining, null, Functions.TaskRecorderOsnLink, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'офлайн-сбор' и 'истекающие сессии' в проекте 'Рекордер'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsDataCollectionModeActionsEditKey = new(Module.TaskMining, null, Functions.DataCollectionMode, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к созданию ссылки для записи сессии в проекте 'Рекордер'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsTaskRecorderLinkActionsCreateKey = new(Module.TaskMining, null, Functions.TaskRecorderLink, Actions.Create);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'архивация файлов' в проекте 'Рекордер'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsTaskRecorderArchiveActionsEditKey = new(Module.TaskMining, null, Functions.TaskRecorderArchive, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'эпохи пересобирания' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsEpochsActionsEditKey = new(Module.TaskMining, null, Functions.Epochs, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'параметры поиска операций' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey = new(Module.TaskMining, null, Functions.ProcessSearchSettings, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'события активности' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsActivityEventsActionsEditKey = new(Module.TaskMining, null, Functions.ActivityEvents, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'операции' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsOperationsActionsEditKey = new(Module.TaskMining, null, Functions.Operations, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'процессы' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsProcessesActionsEditKey = new(Module.TaskMining, null, Functions.Processes, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'сотрудники' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsEmployeesActionsEditKey = new(Module.TaskMining, null, Functions.Employees, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к редактированию 'кандидаты для автоматизации' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsAutomationActionsEditKey = new(Module.TaskMining, null, Functions.Automation, Actions.Edit);
        
        /// <summary>
        /// Ключ разрешения доступа к созданию 'кандидаты для автоматизации' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsAutomationCandidatesActionsCreateKey = new(Module.TaskMining, null, Functions.AutomationCandidates, Actions.Create);
        
        /// <summary>
        /// Ключ разрешения доступа к редактирование карточки 'кандидаты для автоматизации' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsAutomationCandidatesActionsEditKey = new(Module.TaskMining, null, Functions.AutomationCandidates, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к 'экспорт карты процесса' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey = new(Module.TaskMining, null, Functions.ProcessMapExport, Actions.Execute);

        /// <summary>
        /// Ключ разрешения доступа к 'экспорт шаблона ТЗ для RPA' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsRpaTzExportActionsExecuteKey = new(Module.TaskMining, null, Functions.RpaTzExport, Actions.Execute);

        /// <summary>
        /// Ключ разрешения доступа к 'качество моделей искусственного интеллекта' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsModelHealthActionsEditKey = new(Module.TaskMining, null, Functions.ModelHealth, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к 'запуск обучения моделей искусственного интеллекта' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsModelTrainingActionsExecuteKey = new(Module.TaskMining, null, Functions.ModelTraining, Actions.Execute);

        /// <summary>
        /// Ключ разрешения доступа к 'рабочее время' в проекте 'Анализ задач и процессов'
        /// </summary>
        public static readonly CreatePermission ModuleTaskMiningFunctionsWorkingTimeActionsEditKey = new(Module.TaskMining, null, Functions.WorkingTime, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля бизнес-аналитики
        /// </summary>
        public static readonly CreatePermission ModuleProcessAnalyticsPrefixModuleActionsViewKey = new(Module.ProcessAnalytics, null, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к созданию бизнес-проекта в бизнес-аналитике
        /// </summary>
        public static readonly CreatePermission ModuleProcessAnalyticsFunctionsBusinessProcessesActionsCreateKey = new(Module.ProcessAnalytics, null, Functions.BusinessProcesses, Actions.Create);
        /// <summary>
        /// Ключ разрешения доступа к отображению модуля распределения
        /// </summary>
        public static readonly CreatePermission ModuleAllocationPrefixModuleActionsViewKey = new(Module.Allocation, null, Prefix.Module, Actions.View);
        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля распределения
        /// </summary>
        public static readonly CreatePermission ModuleAllocationPrefixModuleActionsEditKey = new(Module.Allocation, null, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению подмодуля каталогов инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsViewKey = new(Module.ProcessTools, SubModules.Catalogs, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию подмодуля каталогов инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesCatalogTagsPrefixModuleActionsEditKey = new(Module.ProcessTools, SubModules.CatalogTags, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к созданию каталога инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsCreateKey = new(Module.ProcessTools, SubModules.Catalogs, Prefix.Module, Actions.Create);

        /// <summary>
        /// Ключ разрешения доступа к отображению подмодуля шаблонов свойств инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsViewKey = new(Module.ProcessTools, SubModules.PropertyTemplates, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию подмодуля шаблонов свойств инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey = new(Module.ProcessTools, SubModules.PropertyTemplates, Prefix.Module, Actions.Edit);
        
        /// <summary>
        /// Ключ разрешения доступа к выполнению функций групп свойств подмодуля шаблонов свойств инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey = new(Module.ProcessTools, SubModules.PropertyTemplateGroups, Prefix.Module, Actions.Execute);

        /// <summary>
        /// Ключ разрешения доступа к созданию шаблона свойств инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsCreateKey = new(Module.ProcessTools, SubModules.PropertyTemplates, Prefix.Module, Actions.Create);

        /// <summary>
        /// Ключ разрешения доступа к отображению подмодуля структуры бизнеса инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey = new(Module.ProcessTools, SubModules.BusinessStructure, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию подмодуля структуры бизнеса инструментов системных процессов
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey = new(Module.ProcessTools, SubModules.BusinessStructure, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля согласования (approval)
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesApprovalPrefixModuleActionsViewKey = new(Module.ProcessTools, SubModules.Approval, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля согласования (approval)
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesApprovalPrefixModuleActionsEditKey = new(Module.ProcessTools, SubModules.Approval, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля внешних ссылок
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsViewKey = new(Module.ProcessTools, SubModules.ExternalLinks, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля внешних ссылок
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsEditKey = new(Module.ProcessTools, SubModules.ExternalLinks, Prefix.Module, Actions.Edit);

        /// <summary>
        /// Ключ разрешения доступа к отображению модуля общие папки
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey = new(Module.ProcessTools, SubModules.Storage, Prefix.Module, Actions.View);

        /// <summary>
        /// Ключ разрешения доступа к редактированию модуля общие папки
        /// </summary>
        public static readonly CreatePermission ModuleProcessToolsSubModulesStoragePrefixModuleActionsEditKey = new(Module.ProcessTools, SubModules.Storage, Prefix.Module, Actions.Edit);
    }

    /// <summary>
    /// Выполнение
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// Выполнение для открытия диалога редактирования
        /// </summary>
        public const string Edit = "edit";

        /// <summary>
        /// Выполнение для создания новой записи
        /// </summary>
        public const string Create = "create";

        /// <summary>
        /// Выполнение для просмотра
        /// </summary>
        public const string View = "view";

        /// <summary>
        /// Выполнение для запуска процесса выполнения
        /// </summary>
        public const string Execute = "execute";
    }

    /// <summary>
    /// Функции
    /// </summary>
    public static class Functions
    {
        /// <summary>
        /// История
        /// </summary>
        public const string History = "history";

        /// <summary>
        /// Правила
        /// </summary>
        public const string Rules = "rules";

        /// <summary>
        /// Архивация процесса
        /// </summary>
        public const string ArchiveProcess = "archive-process";

        /// <summary>
        /// Архивация журнала аудита
        /// </summary>
        public const string ArchiveAuditLog = "archive-audit-log";

        /// <summary>
        /// Пространства
        /// </summary>
        public const string Spaces = "spaces";

        /// <summary>
        /// Рекордер
        /// </summary>
        public const string TaskRecorder = "task-recorder";

        /// <summary>
        /// Рекордер проекты
        /// </summary>
        public const string TaskRecorderProjects = "task-recorder-project";

        /// <summary>
        /// Рекордер серии работ
        /// </summary>
        public const string TaskRecordSeries = "task-record-series";

        /// <summary>
        /// Рабочие программы
        /// </summary>
        public const string WorkingProgram = "working-program";

        /// <summary>
        /// Аналитики
        /// </summary>
        public const string Analytics = "analytics";

        /// <summary>
        /// Бизнес-проекты
        /// </summary>
        public const string BusinessProcesses = "business-processes";

        /// <summary>
        /// Согласование (role как согласующий)
        /// </summary>
        public const string ApprovalApprover = "approval-approver";

        /// <summary>
        /// Согласование (role как редактор)
        /// </summary>
        public const string ApprovalEditor = "approval-editor";

        /// <summary>
        /// Экспорт шаблонов процессов
        /// </summary>
        public const string ExportTemplates = "export-templates";

        /// <summary>
        /// Параметры поиска операций
        /// </summary>
        public const string ProcessSearchSettings = "process-search-settings";

        /// <summary>
        /// События активности
        /// </summary>
        public const string ActivityEvents = "activity-events";

        /// <summary>
        /// Операции
        /// </summary>
        public const string Operations = "operations";

        /// <summary>
        /// Процессы
        /// </summary>
        public const string Processes = "processes";

        /// <summary>
        /// Сотрудники
        /// </summary>
        public const string Employees = "employees";

        /// <summary>
        /// Кандидаты для автоматизации
        /// </summary>
        public const string Automation = "automation";

        /// <summary>
        /// Кандидаты для автоматизации
        /// </summary>
        public const string AutomationCandidates = "automation-candidates";

        /// <summary>
        /// Экспорт карты процесса
        /// </summary>
        public const string ProcessMapExport = "process-map-export";

        /// <summary>
        /// Качество моделей искусственного интеллекта
        /// </summary>
        public const string ModelHealth = "model-health";

        /// <summary>
        /// Запуск обучения моделей искусственного интеллекта
        /// </summary>
        public const string ModelTraining = "model-training";

        /// <summary>
        /// Рабочее время
        /// </summary>
        public const string WorkingTime = "working-time";

        /// <summary>
        /// Ссылка ОСН для записи сеанса
        /// </summary>
        public const string TaskRecorderOsnLink = "task-recorder-osn-link";

        /// <summary>
        /// Режим сбора данных
        /// </summary>
        public const string DataCollectionMode = "data-collection-mode";

        /// <summary>
        /// Ссылка для записи сессии
        /// </summary>
        public const string TaskRecorderLink = "task-recorder-link";

        /// <summary>
        /// Архивация файлов
        /// </summary>
        public const string TaskRecorderArchive = "task-recorder-archive";

        /// <summary>
        /// Эпохи пересобирания
        /// </summary>
        public const string Epochs = "epochs";

        /// <summary>
        /// Экспорт шаблона ТЗ для RPA
        /// </summary>
        public const string RpaTzExport = "rpa-tz-export";


        /// <summary>
        /// Организационная структура
        /// </summary>
        public const string Departments = "departments";
    }

    /// <summary>
    /// Модули
    /// </summary>
    public static class Module
    {
        /// <summary>
        /// Модуль карта процессов
        /// </summary>
        public const string ProcessMap = "process-map";

        /// <summary>
        /// Модуль реестр процессов
        /// </summary>
        public const string ProcessRegistry = "process-registry";

        /// <summary>
        /// Модуль распределения
        /// </summary>
        public const string Allocation = "allocation";

        /// <summary>
        /// Модуль бизнес-аналитики
        /// </summary>
        public const string ProcessAnalytics = "process-analytics";

        /// <summary>
        /// Модуль инструментов системных процессов
        /// </summary>
        public const string ProcessTools = "process-tools";

        /// <summary>
        /// 'Модуль анализа задач и процессов'
        /// </summary>
        public const string TaskMining = "task-mining";

        /// <summary>
        /// Модуль администрирования
        /// </summary>
        public const string Admin = "admin";

        /// <summary>
        /// Модуль ядра
        /// </summary>
        public const string Core = "core";
    }

    /// <summary>
    /// Префиксы
    /// </summary>
    public static class Prefix
    {
        /// <summary>
        /// Права
        /// </summary>
        public const string Permission = "permission";

        /// <summary>
        /// Модуль
        /// </summary>
        public const string Module = "module";
    }

    /// <summary>
    /// Подмодули
    /// </summary>
    public static class SubModules
    {
        /// <summary>
        /// Модуль согласования (approval)
        /// </summary>
        public const string Approval = "approval";

        /// <summary>
        /// Подмодуль каталогов инструментов системных процессов
        /// </summary>
        public const string Catalogs = "catalogs";

        /// <summary>
        /// Подмодуль тегов каталога инструментов системных процессов
        /// </summary>
        public const string CatalogTags = "catalog-tags";

        /// <summary>
        /// Подмодуль шаблонов свойств инструментов системных процессов
        /// </summary>
        public const string PropertyTemplates = "templates";

        /// <summary>
        /// Подмодуль групп свойств шаблонов свойств инструментов системных процессов
        /// </summary>
        public const string PropertyTemplateGroups = "template-groups";

        /// <summary>
        /// Подмодуль структуры бизнеса инструментов системных процессов
        /// </summary>
        public const string BusinessStructure = "business-structure";

        /// <summary>
        /// Подмодуль внешних ссылок
        /// </summary>
        public const string ExternalLinks = "external-links";

        /// <summary>
        /// Подмодуль пользователей
        /// </summary>
        public const string Users = "users";

        /// <summary>
        /// Подмодуль ролей
        /// </summary>
        public const string Roles = "roles";

        /// <summary>
        /// Подмодуль групп
        /// </summary>
        public const string Groups = "groups";

        /// <summary>
        /// Подмодуль лицензий
        /// </summary>
        public const string Licenses = "licenses";

        /// <summary>
        /// Подмодуль лицензий Pro
        /// </summary>
        public const string LicensesPro = "licenses-pro";

        /// <summary>
        /// Подмодуль логов
        /// </summary>
        public const string Logs = "logs";

        /// <summary>
        /// Подмодуль правил доступа
        /// </summary>
        public const string AccessRules = "access-rules";

        /// <summary>
        /// Подмодуль изменяющих сущности
        /// </summary>
        public const string ModifiersAudit = "modifiers-audit";

        /// <summary>
        /// Подмодуль коннектора пользователей
        /// </summary>
        public const string UserConnector = "user-connector";

        /// <summary>
        /// Подмодуль параметров алгоритма обработки событий
        /// </summary>
        public const string Settings = "settings";

        /// <summary>
        /// Подмодуль оповещений
        /// </summary>
        public const string Notifications = "notifications";

        /// <summary>
        /// Подмодуль настроек нейросети
        /// </summary>
        public const string ArtificialIntelligence = "artificial-intelligence";

        /// <summary>
        /// Подмодуль общие папки
        /// </summary>
        public const string Storage = "storage";

        /// <summary>
        /// Подмодуль правил регистрации
        /// </summary>
        public const string RecordingRules = "recording-rules";

        /// <summary>
        /// Подмодуль разрешения идентификации пользователей
        /// </summary>
        public const string IdentityResolution = "identity-resolution";

        /// <summary>
        /// Подмодуль матриц свойств реестра процессов
        /// </summary>
        public const string PropertyMatrices = "property-matrices";
    }

    /// <summary>
    /// Возвращает порядки отображения меню мобильного приложения для модулей
    /// </summary>
    /// <returns>Значение ключ-порядок</returns>
    public static Dictionary<string, int> GetModulesDisplayOrders() => new()
    {
        { SubModules.Catalogs, 10 },
        { SubModules.PropertyTemplates, 11 },
        { Module.ProcessMap, 20 },
        { Module.ProcessRegistry, 30 },
        { SubModules.PropertyMatrices, 31 },
        { SubModules.BusinessStructure, 40 },
        { SubModules.Approval, 50 },
        { Module.Allocation, 60 },
        { Module.ProcessAnalytics, 70 },
        { Module.TaskMining, 80 },
        { Module.ProcessTools, 90 },
        { SubModules.Storage, 100 },
        { Module.Admin, 110 },
        { SubModules.Licenses, 120 },
        { SubModules.ExternalLinks, 130 },
        { SubModules.ArtificialIntelligence, 140 },
    };

    /// <summary>
    /// Действия, для которых требуется обязательно дать разрешения на работу с внутренней структурой пространств для них
    /// </summary>
    public static readonly string[] ProActions = [$".{Actions.Edit}", $".{Actions.Create}", $".{Actions.Execute}"];

    /// <summary>
    /// Maps a generated permission key to the keys that must be granted with it. Keys and values
    /// must be in the form PermissionKeysHelper.GenerateKey returns, because lookups compare whole
    /// strings. The map is built once, when the class's static fields are first used. A duplicate
    /// key in this initializer would make Add throw during type initialization, and every later use
    /// of the class's static fields and methods would then throw TypeInitializationException. The
    /// only rule is that editing the allocation module requires viewing it.
    /// </summary>
    private static readonly Dictionary<string, string[]> RequiredPermissionKeysByKey = new()
    {
        { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAllocationPrefixModuleActionsEditKey), [PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAllocationPrefixModuleActionsViewKey)] },
    };

    /// <summary>
    /// Returns the keys that must accompany permissionKey, or an empty collection when it has no
    /// entry, so callers need no null check. Matching is exact and case-sensitive. A null
    /// permissionKey throws ArgumentNullException from the dictionary lookup.
    /// </summary>
    public static IReadOnlyCollection<string> GetRequiredPermissionKeys(string permissionKey) =>
        RequiredPermissionKeysByKey.GetValueOrDefault(permissionKey, []);

    /// <summary>
    /// Returns the given permission keys together with the keys they require, as a new list without
    /// duplicates. The input sequence itself is not changed.
    /// </summary>
    public static List<string> WithRequiredPermissionKeys(IEnumerable<string> permissionKeys)
    {
        // The input is copied once because it is read twice, by Concat and by SelectMany. Without
        // the copy, a lazy or one-shot sequence would be enumerated twice, and the second pass
        // could yield different keys or none. A null sequence throws ArgumentNullException here. A
        // null key inside it throws ArgumentNullException later, from the dictionary lookup in
        // GetRequiredPermissionKeys, when the final ToList runs the query. An empty sequence gives
        // an empty list.
        var permissionKeyList = permissionKeys.ToList();
        // The caller's keys come first, followed by the keys they require. Distinct then keeps one
        // copy of each key, using the default string comparison, which is case-sensitive, so keys
        // that differ only in letter case both stay. Expansion goes one level deep: the required
        // keys' own requirements are never looked up. If an entry's required key later gets its
        // own entry, that second level is not added. Example: [allocation edit] gives [allocation
        // edit, allocation view]. [allocation view, allocation edit] gives the same two keys once
        // each, because the added view key repeats one already given.
        return permissionKeyList
            .Concat(permissionKeyList.SelectMany(GetRequiredPermissionKeys))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Ключ Permission -> Имя модуля
    /// </summary>
    public static Dictionary<string, string> GetPermissionKeysModuleNames()
    {
        // Maps each generated permission key to the menu group it belongs to. Every value here is
        // also a key of GetModulesDisplayOrders, so an owner can be turned into a display order.
        // The group can be a submodule rather than the module the key was built from. For example,
        // the licenses keys are built with "admin" but map to SubModules.Licenses, and the
        // catalog-tags edit key maps to SubModules.Catalogs. A new dictionary is built on each
        // call, so a caller may change it without affecting other callers, and each call runs
        // GenerateKey for every entry. Permission keys not listed have no entry, and the indexer
        // throws KeyNotFoundException for them. If two fields generated the same key, Add would
        // throw ArgumentException on every call.
        return new()
        {
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesUsersPrefixModuleActionsEditKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesRolesPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesRolesPrefixModuleActionsEditKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesGroupsPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesGroupsPrefixModuleActionsEditKey), Module.Admin },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesLogsPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesLogsFunctionArchiveAuditLogExecuteKey), Module.Admin },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesSecurityRulesPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesSecurityRulesPrefixModuleActionsEditKey), Module.Admin },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesModifiersAuditPrefixModuleActionsViewKey), Module.Admin },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesUserConnectorPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesUserConnectorPrefixModuleActionsEditKey), Module.Admin },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesSettingsPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesSettingsPrefixModuleActionsEditKey), Module.Admin },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesRecordingRulesPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesRecordingRulesPrefixModuleActionsEditKey), Module.Admin },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsViewKey), Module.Admin },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesIdentityResolutionPrefixModuleActionsEditKey), Module.Admin },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey), SubModules.Licenses },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey), SubModules.Licenses },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessMapPrefixModuleActionsViewKey), Module.ProcessMap },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessMapFunctionsSpacesActionsCreateKey), Module.ProcessMap },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessMapFunctionsExportTemplatesActionsEditKey), Module.ProcessMap },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessRegistryPrefixModuleActionsViewKey), Module.ProcessRegistry },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsViewKey), Module.ProcessRegistry },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessRegistrySubModulesPropertyMatricesPrefixModuleActionsEditKey), Module.ProcessRegistry },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsViewKey), SubModules.Catalogs },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesCatalogTagsPrefixModuleActionsEditKey), SubModules.Catalogs },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsCreateKey), SubModules.Catalogs },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsViewKey), Module.ProcessTools },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey), Module.ProcessTools },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsCreateKey), Module.ProcessTools },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesPropertyTemplateGroupsPrefixModuleActionsExecuteKey), Module.ProcessTools },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsViewKey), SubModules.BusinessStructure },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesBusinessStructurePrefixModuleActionsEditKey), SubModules.BusinessStructure },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsViewKey), SubModules.Approval },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesApprovalPrefixModuleActionsEditKey), SubModules.Approval },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsViewKey), SubModules.ExternalLinks },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesExternalLinksPrefixModuleActionsEditKey), SubModules.ExternalLinks },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesStoragePrefixModuleActionsViewKey), SubModules.Storage },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessToolsSubModulesStoragePrefixModuleActionsEditKey), SubModules.Storage },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAllocationPrefixModuleActionsViewKey), Module.Allocation },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleAllocationPrefixModuleActionsEditKey), Module.Allocation },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessAnalyticsPrefixModuleActionsViewKey), Module.ProcessAnalytics },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleProcessAnalyticsFunctionsBusinessProcessesActionsCreateKey), Module.ProcessAnalytics },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningPrefixModuleActionsViewKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderProjectsActionsCreateKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecordSeriesActionsCreateKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsWorkingProgramActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsAnalyticsActionsEditKey), Module.TaskMining },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsViewKey), SubModules.ArtificialIntelligence },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderOsnLinkActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsDataCollectionModeActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderLinkActionsCreateKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsTaskRecorderArchiveActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsEpochsActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsProcessSearchSettingsActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsActivityEventsActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsOperationsActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsProcessesActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsEmployeesActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsAutomationActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsAutomationCandidatesActionsCreateKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsAutomationCandidatesActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsProcessMapExportActionsExecuteKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsRpaTzExportActionsExecuteKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsModelHealthActionsEditKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsModelTrainingActionsExecuteKey), Module.TaskMining },
            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleTaskMiningFunctionsWorkingTimeActionsEditKey), Module.TaskMining },

            { PermissionKeysHelper.GenerateKey(PermissionsKeys.ModuleCoreSubModulesArtificialIntelligencePrefixModuleActionsEditKey), SubModules.ArtificialIntelligence },
        };
    }

    /// <summary>
    /// Разделы по типам ресурсов управляющих правил доступа к модулям в разделе администрирования
    /// </summary>
    public static Dictionary<AccessRuleResourceType, string> GetResourceParentModuleNames()
    {
        // Maps each access-rule resource type to the menu group whose admin section holds its
        // rules. As in GetPermissionKeysModuleNames, every value is also a key of
        // GetModulesDisplayOrders. A value can name a submodule (catalogs) or a whole module (task
        // mining, which owns both departments and automation candidates). A new dictionary is
        // returned on each call, and resource types not listed have no entry.
        return new()
        {
            { AccessRuleResourceType.Catalogs, SubModules.Catalogs },
            { AccessRuleResourceType.PropertyTemplates, Module.ProcessTools },

            { AccessRuleResourceType.Map,  Module.ProcessMap },

            { AccessRuleResourceType.TaskRecorderProjects, Module.TaskMining },
            { AccessRuleResourceType.TaskRecordSeries, Module.TaskMining },

            { AccessRuleResourceType.BusinessProcesses, Module.ProcessAnalytics },

            { AccessRuleResourceType.Departments, Module.TaskMining },
            { AccessRuleResourceType.AutomationCandidates, Module.TaskMining },
        };
    }
}
