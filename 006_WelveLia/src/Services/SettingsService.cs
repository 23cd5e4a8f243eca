/*
 * Reads and writes application settings sections. Each section is one database row whose integer
 * key is a SettingsKey value and whose value is a JSON document of named, possibly nested
 * settings. Reads check a cache keyed by the enum name, fall back to the database, store the row
 * for one hour and then deserialize the JSON; typed getters pick specific entries and parse them,
 * with defaults when parsing fails. An update merges the incoming document into the stored one,
 * checks numeric limits and storage size, encrypts passwords and records each change. It then
 * saves, refreshes the cache, writes a security audit entry and, for the task monitor section,
 * registers or removes Hangfire recurring jobs.
 */
using FluentValidation;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain;
using WelveLia.Domain.Core.Notifications.Email.Interfaces;
using WelveLia.Domain.Core.Settings.Entity;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Email;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Services.TaskMining.Migrations;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Interfaces.Services;
using System.Linq.Expressions;
using System.Text.Json;

namespace WelveLia.Services;

/// <summary>
/// The dictionary-returning readers blank password values before returning documents.
/// GetSettingsByKeyAsync keeps the stored encrypted text, which the mail getter later decrypts.
/// </summary>
public class SettingsService : ISettingsService, IScopedService, ITokenLifetimeSettingValueExtension
{
    /// <summary>
    /// Supplies the Settings rows and, for the storage capacity check, the StorageFiles table.
    /// </summary>
    private readonly PSDatabaseContext _db;
    /// <summary>
    /// Encrypts incoming password values during merges and decrypts the stored mail password when
    /// building mail settings.
    /// </summary>
    private readonly CredentialsService _credentialsService;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly ILogger<SettingsService> _logger;
    /// <summary>
    /// Holds whole Setting entities under the enum member name. Every reader and writer here builds
    /// the key the same way, so they all share one entry per section.
    /// </summary>
    private readonly ICacheService _cacheService;
    private readonly Interfaces.Audit.ISecurityAuditService _securityAuditService;
    /// <summary>
    /// Used only to open a scope when task monitor jobs are registered after that section is
    /// enabled.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IBackgroundMigrationRunner _migrationRunner;

    /// <summary>
    /// IsAutoNumber follows the path "number" → "Type" and compares that value with "0".
    /// </summary>
    private const string NUMBER_SETTINGS_KEY = "number";
    private const string TYPE_SETTINGS_KEY = "Type";
    private const string DISABLED_SETTINGS_VALUE = "0";

    public SettingsService(
        PSDatabaseContext db,
        CredentialsService credentialsService,
        IStringLocalizer<SharedResource> localizer,
        ILogger<SettingsService> logger,
        ICacheService cacheService,
        Interfaces.Audit.ISecurityAuditService securityAuditService,
        IServiceProvider serviceProvider,
        IBackgroundMigrationRunner migrationRunner)
    {
        _db = db;
        _credentialsService = credentialsService;
        _localizer = localizer;
        _logger = logger;
        _cacheService = cacheService;
        _securityAuditService = securityAuditService;
        _serviceProvider = serviceProvider;
        _migrationRunner = migrationRunner;
    }

    /// <summary>
    /// Returns true only when the return-by-field section holds number.Type with value "0". For
    /// example {"number":{"Settings":{"Type":{"Value":"0"}}}} gives true, and a value of "1" gives
    /// false. A missing section, a missing key or null nested settings also give false.
    /// </summary>
    public async Task<bool> IsAutoNumber(CancellationToken cancellationToken = default)
    {
        var settings = await GetSettingsByKeyAsync(SettingsKey.ProcessModelReturnByFieldId, cancellationToken);

        if (settings?.Setting != null 
            && settings.Setting.TryGetValue(NUMBER_SETTINGS_KEY, out var numberSetting)
            && numberSetting?.Settings != null 
            && numberSetting.Settings.TryGetValue(TYPE_SETTINGS_KEY, out var typeSetting))
        {
            return typeSetting?.Value == DISABLED_SETTINGS_VALUE;
        }

        return false;
    }

    public async Task CreateOrUpdateSettingAsync(SerializationTypes.Settings newSettings, string settingsKey)
    {
        // Enum.TryParse accepts both member names and numeric strings, and a numeric string
        // outside the enum also passes. That is why Enum.IsDefined is checked again before
        // auditing.
        if (!Enum.TryParse(typeof(SettingsKey), settingsKey, out var tKey))
            throw new ArgumentException(_localizer[$"Invalid enum value: {settingsKey}", nameof(settingsKey)]);

        var settingsEnumName = GetSettingEnumNameInt((SettingsKey)tKey);
        Setting savedSettings;
        // The section must already exist. On a cache miss a missing row raises NotFoundException,
        // and this method never inserts a new section.
        if (!_cacheService.TryGetValue(settingsEnumName, out Setting setting))
        {
            savedSettings = await _db.Settings
                .FirstOrDefaultAsync(s => s.Key == (int)Enum.Parse(typeof(SettingsKey), settingsKey)) ?? throw new NotFoundException("Settings model not found");
        }
        else
        {
            savedSettings = setting;
        }

        var changedParameters = new List<SerializationTypes.ChangedParameterRecord>();
        // previousSettings is the object the merge mutates and later writes back. newSettings is
        // only read.
        var previousSettings = System.Text.Json.JsonSerializer.Deserialize<SerializationTypes.Settings>(savedSettings.Value);

        // Определяем, изменилось ли включение монитора задач.
        bool taskMonitorChanged = false;
        
        if (savedSettings.Key== (int)SettingsKey.taskmonitor)
        {
            // bool.Parse accepts only "true" or "false" in any letter case and throws
            // FormatException for other text. A missing Enabled key counts as false. For example,
            // stored "False" and incoming "true" set taskMonitorChanged to true.
            bool oldTaskMonitorEnabled = previousSettings.Setting.TryGetValue("Enabled", out var prevParamEnabled) && bool.Parse(prevParamEnabled.Value);
            bool newTaskMonitorEnabled = newSettings.Setting.TryGetValue("Enabled", out var newParamEnabled) && bool.Parse(newParamEnabled.Value);
            taskMonitorChanged = (oldTaskMonitorEnabled != newTaskMonitorEnabled);
        }

        var updated = false;
        // Only keys already present in the stored document are visited, so keys that appear only
        // in the incoming document are ignored. Validation failures throw from inside the merge,
        // before anything is saved.
        updated = ProcessSettingsRecursively(previousSettings.Setting, newSettings.Setting, changedParameters, string.Empty, savedSettings.Key);

        // Если изменений нет, выходим.
        if (!updated && changedParameters.IsEmpty()) return;

        // The merged stored document, not the incoming one, becomes the new row value. This keeps
        // stored metadata such as titles, types and limits.
        savedSettings.Value = System.Text.Json.JsonSerializer.Serialize(previousSettings);
        // Update marks the row as modified. The row is then written whether the entity came from
        // the cache or from the query above.
        _db.Settings.Update(savedSettings);
        
        // The cache entry is replaced before SaveChangesAsync, with the same one-hour lifetime the
        // readers use.
        await _cacheService.RemoveAsync(settingsEnumName);
        await _cacheService.SetAsync(settingsEnumName, savedSettings, TimeSpan.FromHours(1));

        await _db.SaveChangesAsync();

        if (Enum.IsDefined(typeof(SettingsKey), savedSettings.Key))
        {
            // Jobs are touched only when the Enabled flag actually changed. Saving other task
            // monitor fields with the flag unchanged leaves the job registrations alone.
            if (savedSettings.Key == (int)SettingsKey.taskmonitor && taskMonitorChanged)
            {
                if (newSettings.Setting.TryGetValue("Enabled", out var newParamEnabled) && bool.Parse(newParamEnabled.Value))
                {
                    // Enabling queues the background migration first and then registers the
                    // recurring jobs with the server's local time zone.
                    _migrationRunner.EnqueueMigration();
                    AddTmRecurringJobs(_serviceProvider.CreateScope(), new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
                }
                else
                {
                    RemoveTmRecurringJobs();
                }
            }

            // Every audited section defaults to warning level; only the security log section is
            // lowered to info below.
            var importanceLevel = Domain.Core.Audit.Enums.ImportanceLevel.Warn;
            // A key with no arm here is audited as a common settings change. For AdLogin the direction is
            // taken from the first recorded change, compared with the literal "true".
            Domain.Core.Audit.Enums.SecurityLoggableAction action = ((SettingsKey)savedSettings.Key) switch
            {
                SettingsKey.ProcessColumnSettings or SettingsKey.adusersimport => Domain.Core.Audit.Enums.SecurityLoggableAction.ChangeCommonSettings,
                SettingsKey.passwordpolicy => Domain.Core.Audit.Enums.SecurityLoggableAction.PasswordPolicySet,
                SettingsKey.securitylogs => Domain.Core.Audit.Enums.SecurityLoggableAction.LogsLifetimeSet,
                SettingsKey.adlogin => changedParameters.First().NewValue == "true" ? 
                    Domain.Core.Audit.Enums.SecurityLoggableAction.SSOEnabled : 
                    Domain.Core.Audit.Enums.SecurityLoggableAction.SSODisabled,
                SettingsKey.failedaccess => Domain.Core.Audit.Enums.SecurityLoggableAction.FailedLoginRestrictionSettingsSet,
                SettingsKey.allocation => Domain.Core.Audit.Enums.SecurityLoggableAction.AllocationSet,
                SettingsKey.taskmonitor => Domain.Core.Audit.Enums.SecurityLoggableAction.TaskMonitor,
                SettingsKey.agreement => Domain.Core.Audit.Enums.SecurityLoggableAction.agreement,
                SettingsKey.chatAi => Domain.Core.Audit.Enums.SecurityLoggableAction.chatAi,
                SettingsKey.processmining => Domain.Core.Audit.Enums.SecurityLoggableAction.ProcessMining,
                SettingsKey.tokenlifetime => Domain.Core.Audit.Enums.SecurityLoggableAction.TokenSettingsSet,
                SettingsKey.AccessBlockSound => Domain.Core.Audit.Enums.SecurityLoggableAction.ChangeAccessBlockSound,
                SettingsKey.securityrules => Domain.Core.Audit.Enums.SecurityLoggableAction.SecurityRulesChanged,
                SettingsKey.mail => Domain.Core.Audit.Enums.SecurityLoggableAction.Mail,
                SettingsKey.maptrails => Domain.Core.Audit.Enums.SecurityLoggableAction.LogsLifetimeSet,
                SettingsKey.ProcessModelReturnByFieldId => Domain.Core.Audit.Enums.SecurityLoggableAction.ChangeProcessModelReturnByFieldIdSettings,
                SettingsKey.StorageCapacity => Domain.Core.Audit.Enums.SecurityLoggableAction.StorageCapacity,
                SettingsKey.RedmineApi => Domain.Core.Audit.Enums.SecurityLoggableAction.ChangeRedmineApiSettings,
                SettingsKey.TaskMiningSettings => Domain.Core.Audit.Enums.SecurityLoggableAction.ChangeTaskMiningSettings,
                SettingsKey.TmDepartment => Domain.Core.Audit.Enums.SecurityLoggableAction.TmDepartment,
                _ => Domain.Core.Audit.Enums.SecurityLoggableAction.ChangeCommonSettings,
            };
            // Changes to security log retention are written at info level, and every other section
            // stays at warning.
            if ((SettingsKey)savedSettings.Key == SettingsKey.securitylogs)
            {
                importanceLevel = Domain.Core.Audit.Enums.ImportanceLevel.Info;
            }
            // Грубое логгирование действия
            var secAsyncArgs = new Models.Audit.SecurityLogArguments<Domain.Core.Audit.Enums.SecurityLoggableAction>
            {
                Action = action,
                ActionResult = Domain.Core.Audit.Enums.AuditOperationResult.Success,
                Resource = $"Settings section '{settingsKey}'",
                CurrentValue = changedParameters.ToDictionary(p => p.ParameterName, p => p.NewValue),
                PreviousValue = changedParameters.ToDictionary(p => p.ParameterName, p => p.OldValue)
            };

            // The level picks which audit call receives the same arguments. The arguments hold the
            // section name and the changed parameters, with their old and new values keyed by
            // dotted path.
            switch (importanceLevel)
            {
                case Domain.Core.Audit.Enums.ImportanceLevel.Info:
                    await _securityAuditService.LogInfo(secAsyncArgs);
                    break;
                case Domain.Core.Audit.Enums.ImportanceLevel.Warn:
                    await _securityAuditService.LogWarning(secAsyncArgs);
                    break;
                case Domain.Core.Audit.Enums.ImportanceLevel.Error:
                    await _securityAuditService.LogError(secAsyncArgs);
                    break;
            }
        }
    }

    /// <summary>
    /// Both EnableAdLogin and LdapSearchSizeLimit must be present, otherwise a default LdapSettings
    /// comes back with login disabled and a limit of 0.
    /// </summary>
    public async Task<SerializationTypes.LdapSettings> GetTypedLdapSettings()
    {
        var result = new SerializationTypes.LdapSettings();
        var adLoginSettings = await GetAdLoginSettings();

        if (adLoginSettings != null 
            && adLoginSettings.Setting.TryGetValue("EnableAdLogin", out var enableLdapLoginStr) 
            && adLoginSettings.Setting.TryGetValue("LdapSearchSizeLimit", out var ldapSearchSizeLimit))
        {
            // Unparseable text leaves false or 0 rather than throwing.
            bool.TryParse(enableLdapLoginStr.Value, out var enableLdapLogin);
            int.TryParse(ldapSearchSizeLimit.Value, out var ldapSearchSizeLimitNumber);

            result.Enabled = enableLdapLogin;
            result.LdapSearchSizeLimit = ldapSearchSizeLimitNumber;
        }

        return result;
    }

    /// <summary>
    /// Настройки импорта из AD групп.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetActiveDirectoryGroupImportSettings()
    {
        return await GetSettingsByKeyAsync(SettingsKey.adusersimport);
    }

    /// <summary>
    /// Политика паролей.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetPasswordPolicySettings(CancellationToken cancellationToken = default)
    {
        return await GetSettingsByKeyAsync(SettingsKey.passwordpolicy, cancellationToken);
    }

    /// <summary>
    /// Журнал безопасности.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetSecurityLogsSettings()
    {
        return await GetSettingsByKeyAsync(SettingsKey.securitylogs);
    }

    /// <summary>
    /// Настройки следых карт.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetMapTrailsSettings()
    {
        return await GetSettingsByKeyAsync(SettingsKey.maptrails);
    }

    /// <summary>
    /// Настройки входа AD.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetAdLoginSettings()
    {
        return await GetSettingsByKeyAsync(SettingsKey.adlogin);
    }

    /// <summary>
    /// Настройки почтового клиента.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetMailSettings(CancellationToken cancellationToken = default)
    {
        return await GetSettingsByKeyAsync(SettingsKey.mail, cancellationToken);
    }

    /// <summary>
    /// Способ распределения задач.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetAllocationSettings()
    {
        return await GetSettingsByKeyAsync(SettingsKey.allocation);
    }

    /// <summary>
    /// Возвращает типизированные настройки distribution.
    /// </summary>
    public async Task<SerializationTypes.AllocationSettings> GetTypedAllocationSettings()
    {
        // Needs both Enabled and Fields. Without either one, the default AllocationSettings is
        // returned.
        var result = new SerializationTypes.AllocationSettings();
        var allocationSettings = await GetAllocationSettings();

        if (allocationSettings != null
            && allocationSettings.Setting.TryGetValue("Enabled", out var enabledStr)
            && allocationSettings.Setting.TryGetValue("Fields", out var fields))
        {
            bool.TryParse(enabledStr.Value, out var enabled);

            result.Enabled = enabled;
            // All option values are joined, whether or not they are selected. For example, options
            // "dept" and "role" give "dept,role".
            result.AllocationFields = string.Join(",", fields.Options.Select(x=>x.Value));
        }

        return result;
    }

    /// <summary>
    /// Возвращает типизированные настройки AI-тул ланчера.
    /// </summary>
    public async Task<SerializationTypes.ChatAiSettings> GetChatAiSettings()
    {
        // Returns an empty ChatAiSettings when the section, its Enabled key or its binding secret
        // key is missing.
        var result = new SerializationTypes.ChatAiSettings();
        var settings = await GetSettingsByKeyAsync(SettingsKey.chatAi);

        if (settings == null) return result;
        if (!settings.Setting.TryGetValue("Enabled", out var enabled)
            || !settings.Setting.TryGetValue("BeldaVioBindingSecret", out var bindingSecret))
            return result;

        // An unparseable Enabled value leaves the outer flag false.
        var enableSuccess = bool.TryParse(enabled.Value, out bool enableValue);
        result.Enabled = enableValue;
        result.ActiveModelType = Domain.Gpt.Enums.AiModelType.BeldaVio;
        // Always builds exactly one model entry, marked enabled and carrying the stored binding
        // secret. The section-level Enabled flag is set separately above.
        result.Settings = [
            new SerializationTypes.ChatAiSetting
            {
                Type = Domain.Gpt.Enums.AiModelType.BeldaVio,
                Enabled = true,
                BindingSecret = bindingSecret.Value,
                Version = ""
            }
        ];
        return result;
    }

    /// <summary>
    /// Возвращает емкость хранилища в байтах.
    /// </summary>
    public async Task<long> GetStorageCapacityBytes(CancellationToken cancellationToken = default)
    {
        // The stored value is in mebibytes. A missing section, a missing key or non-numeric text
        // all give 0.
        var settings = await GetSettingsByKeyAsync(SettingsKey.StorageCapacity, cancellationToken);
        if (settings == null) return 0;

        if (settings.Setting.TryGetValue("Capacity", out var capacity)
            && long.TryParse(capacity.Value, out var capacityMiB))
        {
            // For example, a stored 500 becomes 500 × 1024 × 1024 = 524,288,000 bytes.
            return capacityMiB * 1024L * 1024L;
        }

        return 0L;
    }

    /// <summary>
    /// Настройки соглашения.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetAgreementSettings(CancellationToken cancellationToken = default)
    {
        return await GetSettingsByKeyAsync(SettingsKey.agreement, cancellationToken);
    }

    public async Task<SerializationTypes.Settings> GetTaskMonitorSettings()
    {
        return await GetSettingsByKeyAsync(SettingsKey.taskmonitor);
    }
    
    public async Task<SerializationTypes.Settings> GetFailedAccessSettings()
    {
        return await GetSettingsByKeyAsync(SettingsKey.failedaccess);
    }
    
    /// <summary>
    /// Настройки страницы входа.
    /// </summary>
    public Task<SerializationTypes.Settings> GetLoginPageSettings()
    {
        return GetSettingsByKeyAsync(SettingsKey.loginpage);
    }
    
    public Task<SerializationTypes.Settings> GetTokenLifeTimeSettings()
    {
        return GetSettingsByKeyAsync(SettingsKey.tokenlifetime);
    }

    /// <summary>
    /// Почтовый клиент
    /// </summary>
    public async Task<IMailSettings> GetMailSettingsObjectAsync(CancellationToken cancellationToken = default)
    {
        // Uses the internal reader, so the password entry still holds encrypted text here.
        var mailSettings = await GetMailSettings(cancellationToken);

        // All eight keys must exist. If any is missing, null is returned just as when mail is
        // disabled.
        if (mailSettings != null 
            && mailSettings.Setting.TryGetValue("Enabled", out var enabledStr)
            && mailSettings.Setting.TryGetValue("server", out var server)
            && mailSettings.Setting.TryGetValue("port", out var port)
            && mailSettings.Setting.TryGetValue("from", out var from)
            && mailSettings.Setting.TryGetValue("fromName", out var fromName)
            && mailSettings.Setting.TryGetValue("useSsl", out var useSslStr)
            && mailSettings.Setting.TryGetValue("useTls", out var useTlsStr)
            && mailSettings.Setting.TryGetValue("useAnonymousAuth", out var useAnonymousAuthStr))
        {
            bool.TryParse(enabledStr.Value, out var enabled);
            // A non-numeric port leaves 0, and unparseable flags leave false.
            int.TryParse(port.Value, out var portNumber);
            bool.TryParse(useSslStr.Value, out var useSsl);
            bool.TryParse(useTlsStr.Value, out var useTls);
            bool.TryParse(useAnonymousAuthStr.Value, out var useAnonymousAuth);

            // A disabled section yields null, even when every field is filled.
            if (!enabled) return null;

            // Login is optional; a missing or empty value becomes an empty string.
            var login = string.Empty;
            if (mailSettings.Setting.TryGetValue("login", out var loginSetting)
                && !string.IsNullOrEmpty(loginSetting.Value))
            {
                login = loginSetting.Value;
            }

            var password = string.Empty;
            if (mailSettings.Setting.TryGetValue("password", out var passwordSetting)
                && !string.IsNullOrEmpty(passwordSetting.Value))
            {
                // A decryption failure is swallowed, and the settings are still returned with an
                // empty password.
                try
                {
                    password = _credentialsService.DecryptCredential(passwordSetting.Value);
                }
                catch (Exception)
                {
                    // Если ошибка, то оставляем пустой...
                }
            }

            return new SerializationTypes.MailSettings(
                smptServer: server.Value,
                smptPort: portNumber,
                from: new MailCorrespondent(fromName.Value, from.Value),
                smptLogin: login,
                smptPassword: password,
                smptUseSsl: useSsl,
                smptUseTls: useTls,
                smptUseAnonymousAuth: useAnonymousAuth
            );
        }

        return null;
    }

    /// <summary>
    /// Returns a one-entry dictionary keyed by the enum name, or an empty dictionary when no row
    /// exists. Passwords are blanked in the returned document, while the cache keeps the stored
    /// text.
    /// </summary>
    public async Task<Dictionary<string, SerializationTypes.Settings>> GetSettingByKeyAsync(int settingsKey, CancellationToken cancellationToken = default)
    {
        var settingsEnumName = GetSettingEnumNameInt((SettingsKey)settingsKey);
        if (_cacheService.TryGetValue(settingsEnumName, out Setting cacheSettings))
        {
            // Each call deserializes a fresh object, so blanking passwords does not touch the
            // cached entity's JSON string.
            var deserializedCacheSettings = DeserializeAndCheckPasswordSettingKey(cacheSettings.Value);
            return new Dictionary<string, SerializationTypes.Settings> { { ((SettingsKey)settingsKey).ToString(), deserializedCacheSettings } };
        }

        // Only a row that is found is cached. A missing section is queried again on every call.
        var dbSettings = await _db.Settings.FirstOrDefaultAsync(s => s.Key == settingsKey, cancellationToken);
        if (dbSettings == null) return new Dictionary<string, SerializationTypes.Settings>();
        await _cacheService.SetAsync(settingsEnumName, dbSettings, TimeSpan.FromHours(1), cancellationToken);
        var deserializedDbSettings = DeserializeAndCheckPasswordSettingKey(dbSettings.Value);
        return new Dictionary<string, SerializationTypes.Settings> { { ((SettingsKey)settingsKey).ToString(), deserializedDbSettings } };
    }

    /// <summary>
    /// Walks every name in SettingsKey, serving each section from the cache or the database.
    /// Sections with no row are left out of the result.
    /// </summary>
    public async Task<Dictionary<string, SerializationTypes.Settings>> GetAllSettingsAsync(CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<string, SerializationTypes.Settings>();

        // Converts each member name to its integer value so the value can be compared with the
        // stored key.
        var settingsKeys = Enum.GetNames(typeof(SettingsKey))
            .Select(s => (int)Enum.Parse(typeof(SettingsKey), s))
            .ToList();
        
        foreach (var key in settingsKeys)
        {
            var settingsEnumName = GetSettingEnumNameInt((SettingsKey)key);
            if (_cacheService.TryGetValue(settingsEnumName, out Setting dbSettings))
            {
                var deserializedDbSettings = DeserializeAndCheckPasswordSettingKey(dbSettings.Value);
                // The result key is the enum name of the cached row's own key, which matches the
                // key used on the database path.
                result.Add(((SettingsKey)dbSettings.Key).ToString(), deserializedDbSettings);

                continue;
            }

            // A separate query runs for each enum member that misses the cache.
            var dataBaseSettings = await _db.Settings.FirstOrDefaultAsync(s => s.Key == key, cancellationToken);
            if (dataBaseSettings == null) continue;

            await _cacheService.SetAsync(settingsEnumName, dataBaseSettings, TimeSpan.FromHours(1), cancellationToken);
            var deserializedDataBaseSettings = DeserializeAndCheckPasswordSettingKey(dataBaseSettings.Value);
            result.Add(((SettingsKey)key).ToString(), deserializedDataBaseSettings);
        }

        return result;
    }

    /// <summary>
    /// Deserializes a stored document and blanks every setting of type "password" at any depth, so
    /// encrypted values are not returned to the caller.
    /// </summary>
    private static SerializationTypes.Settings DeserializeAndCheckPasswordSettingKey(string settingsValue)
    {
        var deserializedDbSettings = System.Text.Json.JsonSerializer.Deserialize<SerializationTypes.Settings>(settingsValue);
        // Чистим в "Пароле" значения, поскольку это по сути - типизированный пароль, который мы должны
        // обнулить прежде, чем отдавать за пределы сервера.
        ClearPasswordValuesRecursively(deserializedDbSettings.Setting);
        return deserializedDbSettings;
    }

    /// <summary>
    /// Mutates the given dictionaries in place. Null dictionaries and null entries are skipped, and
    /// nested Settings dictionaries are processed depth-first.
    /// </summary>
    private static void ClearPasswordValuesRecursively(Dictionary<string, SerializationTypes.Setting> settings)
    {
        if (settings == null) return;

        foreach (var key in settings.Keys)
        {
            var currentSetting = settings.GetValueOrDefault(key);
            if (currentSetting == null) continue;

            if (currentSetting.Type == "password")
            {
                // Only the Value is cleared. Type, title and the other metadata stay, so the
                // caller still sees the field.
                currentSetting.Value = null;
            }

            // Рекурсивно обрабатываем вложенные настройки
            if (currentSetting.Settings != null && currentSetting.Settings.Count > 0)
            {
                ClearPasswordValuesRecursively(currentSetting.Settings);
            }
        }
    }

    /// <summary>
    /// Шифрует значение пароля из пришедшей модели. Бросает бизнес-исключение,
    /// если шифрование значения невозможно.
    /// </summary>
    private string EncryptPasswordOrThrow(SerializationTypes.Setting setting, string fullKey)
    {
        // Any exception from encryption is logged with the dotted key and turned into a localized
        // BusinessValidationException. That aborts the whole update before saving.
        try
        {
            return _credentialsService.EncryptCredential(setting.Value);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error encrypting password for key: {Key}", fullKey);
            // The message names the field by its Title, or by the dotted key when the title is
            // blank.
            throw new BusinessValidationException(
                string.Format(_localizer["Failed to save the field '{0}': encryption error"],
                    string.IsNullOrWhiteSpace(setting.Title) ? fullKey : setting.Title));
        }
    }

    /// <summary>
    /// Merges new values into oldSettings in place and appends one record per detected change.
    /// Returns true if anything in this level or below was updated. parentKey builds dotted names
    /// such as "a.b", and settingsModelKey selects section-specific checks.
    /// </summary>
    private bool ProcessSettingsRecursively(Dictionary<string, SerializationTypes.Setting> oldSettings, Dictionary<string, SerializationTypes.Setting> newSettings, List<SerializationTypes.ChangedParameterRecord> changedParameters, string parentKey, int settingsModelKey)
{
    var isUpdated = false;

    // A null dictionary on either side means nothing to merge at this level.
    if (oldSettings == null || newSettings == null) return false;

    foreach (var key in oldSettings.Keys)
    {
        // Keys missing from the incoming document keep their stored values.
        if (!newSettings.TryGetValue(key, out var newSetting)) continue;

        var oldSetting = oldSettings[key];
        // Top-level keys use their own name, and nested keys are prefixed. For example, key "port"
        // under parent "smtp" becomes "smtp.port".
        var fullKey = string.IsNullOrEmpty(parentKey) ? key : $"{parentKey}.{key}";

            // Обработка пароля
            if (newSetting.Type == "password")
            {
                // An empty incoming password keeps the stored encrypted value, so a form that
                // leaves the field blank does not erase it.
                if (!string.IsNullOrEmpty(newSetting.Value))
                {
                    var encryptedPassword = EncryptPasswordOrThrow(newSetting, fullKey);

                    // Сравниваем с новым зашифрованным значением
                    if (oldSetting.Value != encryptedPassword)
                    {
                        // The audit record never carries the secret, only the "(encrypted)" marker
                        // on both sides.
                        isUpdated = true;
                        oldSetting.Value = encryptedPassword;
                        changedParameters.Add(new SerializationTypes.ChangedParameterRecord
                        {
                            ParameterName = fullKey,
                            OldValue = "(encrypted)",
                            NewValue = "(encrypted)"
                        });
                    }
                }
                // Если пароль пустой — не трогаем старый
            }
            // Сравниваем только если значения отличаются
            else if (oldSetting.Value != newSetting.Value)
        {
            // Limits are read from the stored setting, so Min and Max sent by the client have no
            // effect. The check runs only when the value text differs.
            if (oldSetting.Type == "number")
            {
                // int.Parse throws FormatException or OverflowException for text that is not a
                // 32-bit integer.
                var newValue = int.Parse(newSetting.Value);
                // The stored Min is converted to an int, and the new value must not fall below it.
                var min = Convert.ToInt32(oldSetting.Min);

                if (newValue < min)
                {
                    throw new BusinessValidationException(
                        string.Format(_localizer["The value of the '{1}' parameter '{0}' is less than the minimum value '{2}'"],
                        newSetting.Title, newValue, min));
                }

                // A null Max means there is no upper bound.
                if (oldSetting.Max != null && newValue > int.Parse(oldSetting.Max))
                {
                    var max = int.Parse(oldSetting.Max);

                    throw new BusinessValidationException(
                        string.Format(_localizer["The value of the '{1}' parameter '{0}' is greater than the maximum value '{2}'"],
                        newSetting.Title, newValue, max));
                }
                    
                // Проверка размера хранилища
                if (settingsModelKey == (int)SettingsKey.StorageCapacity)
                {
                    // The new capacity is read as mebibytes and compared with the total file size
                    // converted from bytes.
                    var newStorageCapacity = long.Parse(newSetting.Value);
                    var currentStorageSize = _db.StorageFiles.SumAsync(p => p.Length).Result;
                    var currentStorageSizeMiB = currentStorageSize / 1024.0 / 1024.0;
                    // Empty storage counts as 1 MiB, so a capacity of 0 is rejected even with no
                    // files. For example, 3,145,728 bytes is 3.0 MiB: a capacity of 2 throws,
                    // while 3 passes because 3.0 is not greater than 3.
                    if (currentStorageSizeMiB == 0)
                    {
                        currentStorageSizeMiB++;
                    }

                    if (currentStorageSizeMiB > newStorageCapacity)
                    {
                        throw new BusinessValidationException(
                            string.Format(_localizer["Cannot set storage size smaller than current data size: {0:0.0#} MiB"],
                            currentStorageSizeMiB));
                    }
                }
            }

            // The record keeps the raw old and new text. These records become the previous and
            // current values in the audit entry.
            changedParameters.Add(new SerializationTypes.ChangedParameterRecord
            {
                ParameterName = fullKey,
                OldValue = oldSetting.Value,
                NewValue = newSetting.Value
            });
            // The stored value is overwritten only after all checks have passed, so a rejected
            // value leaves the stored document unchanged.
            oldSetting.Value = newSetting.Value;
            isUpdated = true;
        }

        // Children are merged whether or not this setting's own value changed, and the dotted path
        // is passed down.
        if (newSetting.Settings != null && newSetting.Settings.Count > 0)
        {
            // A missing stored child dictionary is created first. The recursive loop walks stored
            // keys, so children found only in the incoming document are not copied.
            oldSetting.Settings ??= new Dictionary<string, SerializationTypes.Setting>();
            var isUpdate = ProcessSettingsRecursively(oldSetting.Settings, newSetting.Settings, changedParameters, fullKey, settingsModelKey);
            isUpdated |= isUpdate;
        }

        // Option lists are compared only when both sides have them.
        if (newSetting.Options != null && oldSetting.Options != null)
        {
            var oldSettingsSelect = new List<string>();
            var newSettingsSelect = new List<string>();

            // For remote-source options the stored list is treated as the current selection,
            // because saving keeps only the selected options. No change record is added on this
            // path.
            if (oldSetting.IsRemoteSource == "true")
            {
                oldSettingsSelect = oldSetting.Options.Select(x => x.Value).ToList();
                newSettingsSelect = newSetting.Options.Where(x => x.IsSelected == "true").Select(x => x.Value).ToList();

                // Sorting both lists makes the comparison ignore order. For example, stored [b, a]
                // and selected [a, b] count as unchanged.
                var isUpdate = oldSettingsSelect.OrderBy(p=>p).SequenceEqual(newSettingsSelect.OrderBy(p=>p));
                if (!isUpdate)
                {
                    isUpdated = true;
                    oldSetting.Options = newSetting.Options.Where(x => x.IsSelected == "true").ToList();
                }
            }
            else
            {
                // Local options are matched by Title. Only pairs whose selection flag differs
                // contribute, and their flags are copied onto the stored options.
                foreach (var opSetting in oldSetting.Options)
                {
                    foreach (var mSetting in newSetting.Options)
                    {
                        // For example, stored A=true, B=false and incoming A=false, B=true give
                        // old list [A] and new list [B]. That change is recorded as "A" → "B",
                        // listing only the flipped options and not the full selection.
                        if (opSetting.Title == mSetting.Title && opSetting.IsSelected != mSetting.IsSelected)
                        {
                            if (opSetting.IsSelected == "true")
                            {
                                oldSettingsSelect.Add(opSetting.Value);
                            }
                            if (mSetting.IsSelected == "true")
                            {
                                newSettingsSelect.Add(mSetting.Value);
                            }

                            opSetting.IsSelected = mSetting.IsSelected;
                        }
                    }
                }

                // Equal sorted lists mean no change is recorded, even if flags were copied.
                var isUpdate = oldSettingsSelect.OrderBy(p => p).SequenceEqual(newSettingsSelect.OrderBy(p => p));
                if (!isUpdate)
                {
                    isUpdated = true;
                    changedParameters.Add(new SerializationTypes.ChangedParameterRecord()
                    { 
                        ParameterName = fullKey, 
                        OldValue = string.Join(",", oldSettingsSelect), 
                        NewValue = string.Join(",", newSettingsSelect) 
                    });
                }
            }
        }
    }

    return isUpdated;
}


    /// <summary>
    /// Возвращает значение из настроек.
    /// </summary>
    /// <param name="setting">Имя настройки.</param>
    /// <param name="cancellationToken">CancellationToken.</param>
    public async Task<int> GetTokenLifetimeSettingValue(string setting, CancellationToken cancellationToken)
    {
        // An unparseable value falls back to 30 for "TokenLifeTime" and 15 for any other name. The
        // key must exist in the section, because the dictionary indexer throws
        // KeyNotFoundException otherwise.
        var settings = await GetTokenLifeTimeSettings(); // настройки токенов
        int result;
        // если в настройках есть установленное значение, то вернём его
        if (int.TryParse(settings.Setting[setting].Value, out result)) { return result; }
        // в противном случае вернём значения по умолчанию.
        if (setting == "TokenLifeTime") { return 30; }
        return 15;
    }

    /// <summary>
    /// Возвращает значения логической настройки
    /// </summary>
    /// <param name="setting"> имя настройки </param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> GetRefreshTokenEnabled(string setting, CancellationToken cancellationToken)
    {
        var settings = await GetTokenLifeTimeSettings(); // настройки токенов
        bool result;
        // Unparseable text gives false, and the named key must exist in the section.
        if (bool.TryParse(settings.Setting[setting].Value, out result)) { return result; }
        return false;
    }

    /// <summary>
    /// Возвращает настройку Режим - Запрет сохранения задач
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task<bool> GetSecurityRuleDisabledSettings(CancellationToken cancellationToken)
    {
        // The result is the inverse of Enabled. Only an explicit false returns true, and a missing
        // section, missing key or unparseable value returns false.
        var result = false;
        var settings = await GetSettingsByKeyAsync(SettingsKey.securityrules, cancellationToken);
        if (settings == null)
        {
            return false;
        }

        if (settings.Setting.TryGetValue("Enabled", out var enabledString) && bool.TryParse(enabledString.Value, out var enabled))
        {
            // Настройка задана в явном виде с значением false, в других случаях- по умолчанию, дефолтное значение не выдаем
            return !enabled;
        }

        return result;
    }

    /// <summary>
    /// Возвращает значение настройки раздела включена настройка или выключена.
    /// </summary>
    public async Task<bool> IsSettingEnabled(SettingsKey settingsKey)
    {
        // True only when Enabled exists and parses as true; any other case gives false.
        var settings = await GetSettingsByKeyAsync(settingsKey);
        if (settings == null)
        {
            return false;
        }
        
        if (settings.Setting.TryGetValue("Enabled", out var enabledString) && bool.TryParse(enabledString.Value, out var enabled))
        {
            return enabled;
        }

        return false;
    }

    /// <summary>
    /// Returns the raw JSON text of a section, or an empty string when no row exists.
    /// SingleOrDefaultAsync throws if more than one row shares the key.
    /// </summary>
    public async Task<string> GetSettingValueAsync(SettingsKey key)
    {
        var settingsEnumName = GetSettingEnumNameInt(key);
        if (_cacheService.TryGetValue(settingsEnumName, out Setting cachedItem)) return cachedItem.Value;
        var item = await _db.Settings.SingleOrDefaultAsync(x => x.Key == (int)key);
        if (item == null) return string.Empty;

        // Only rows that are found are cached, with the usual one-hour lifetime.
        await _cacheService.SetAsync(settingsEnumName, item, TimeSpan.FromHours(1));

        return item.Value;
    }

    /// <summary>
    /// Writes raw JSON text for a section, inserting the row if it is missing. Unlike
    /// CreateOrUpdateSettingAsync, it skips merging, validation, encryption and auditing.
    /// </summary>
    public async Task SetSettingValueAsync(SettingsKey key, string value)
    {
        var settingsEnumName = GetSettingEnumNameInt(key);
        var item = await _db.Settings.SingleOrDefaultAsync(x => x.Key == (int)key);
        if (item != null)
        {
            item.Value = value;
            // The cache is replaced with the tracked entity before the save, and the same happens
            // for new rows.
            await _cacheService.RemoveAsync(settingsEnumName);
            await _cacheService.SetAsync(settingsEnumName, item, TimeSpan.FromHours(1));
        }
        else
        {
            var newItem = new Setting { Key = (int)key, Value = value };
            await _db.Settings.AddAsync(newItem);
            await _cacheService.RemoveAsync(settingsEnumName);
            await _cacheService.SetAsync(settingsEnumName, newItem, TimeSpan.FromHours(1));
        }

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Unlike the dictionary readers, this returns the stored document as is, so password entries
    /// still hold encrypted text. It returns null when no row exists.
    /// </summary>
    public async Task<SerializationTypes.Settings> GetSettingsByKeyAsync(
        SettingsKey settingsKey,
        CancellationToken cToken = default)
    {
        var settingsEnumName = GetSettingEnumNameInt(settingsKey);

        if (_cacheService.TryGetValue(settingsEnumName, out Setting dataBaseSettings))
            return JsonSerializer.Deserialize<SerializationTypes.Settings>(dataBaseSettings.Value);

        var dbSettings = await _db.Settings.FirstOrDefaultAsync(s => s.Key == (int)settingsKey, cToken);
        if (dbSettings == null) return null;

        // Caches the whole entity for one hour, so later reads of any kind share it.
        await _cacheService.SetAsync(settingsEnumName, dbSettings, TimeSpan.FromHours(1), cToken);

        return JsonSerializer.Deserialize<SerializationTypes.Settings>(dbSettings.Value);
    }

    private static string GetSettingEnumNameInt(SettingsKey key)
    {
        // The member name is the cache key for every section. Enum.GetName returns null when a
        // value has no named member.
        return Enum.GetName(typeof(SettingsKey), key);
    }

    public async Task<bool> IsApprovalEnabled(CancellationToken cancellationToken)
    {
        var settings = await GetAgreementSettings(cancellationToken);
        // The agreement section and its Enabled key must exist. bool.Parse throws FormatException
        // for text other than true or false.
        return bool.Parse(settings.Setting["Enabled"].Value);
    }

    public void RemoveTmRecurringJobs()
    {
        // Removes Hangfire recurring jobs by id. RemoveIfExists does nothing for an id that is not
        // registered, so repeated calls are harmless.
        RecurringJob.RemoveIfExists("LoadGrayLogsToRulesAndMarkup");
        RecurringJob.RemoveIfExists("PutRecordersHeartbeatFromCache");
        RecurringJob.RemoveIfExists("CheckHealthTaskMining");
        RecurringJob.RemoveIfExists("CleanupProcessedProcessNames");
        RecurringJob.RemoveIfExists("SyncCalendar");
        RecurringJob.RemoveIfExists("LoadUniversalLogsToProjectsAndMarkup");
        RecurringJob.RemoveIfExists("SyncWithExternalCalendar");
        RecurringJob.RemoveIfExists("TaskMining.RunScheduled");
    }

    public void AddTmRecurringJobs(IServiceScope scope, RecurringJobOptions timeZoneOptions)
    {
        // All jobs go to the "task-mining" queue, and AddOrUpdate overwrites any existing job with
        // the same id. This heartbeat job runs every minute.
        RecurringJob.AddOrUpdate<ITaskRecorderService>("PutRecordersHeartbeatFromCache", "task-mining", x => x.PutRecordersHeartbeatFromCache(),
            Cron.Minutely(), timeZoneOptions);

        // Runs every 30 minutes, at minute 0 and minute 30 of each hour.
        RecurringJob.AddOrUpdate<ITMLicensesService>("UpdateRecordersActivation", "task-mining", x => x.UpdateRecordersActivation(), "*/30 * * * *",
            timeZoneOptions);

        // Runs every 5 minutes.
        RecurringJob.AddOrUpdate<ITaskMiningMonitoringService>("CheckHealthTaskMining", "task-mining", x => x.CheckHealthTaskMining(CancellationToken.None),
            "*/5 * * * *", timeZoneOptions);

        // Cron.Daily is passed as a method group, so the job runs at midnight in the given time
        // zone.
        RecurringJob.AddOrUpdate<IDetectProcessNamesService>("CleanupProcessedProcessNames", "task-mining",
            x => x.CleanupProcessedProcessNames(CancellationToken.None),
            Cron.Daily, timeZoneOptions);


        // The gray-log job id is removed before the universal log loader is registered in its
        // place.
        RecurringJob.RemoveIfExists("LoadGrayLogsToRulesAndMarkup");
        RecurringJob.AddOrUpdate<ITaskRecorderUniversalService>("LoadUniversalLogsToProjectsAndMarkup", "task-mining",
            x => x.LoadUniversalLogsToProjectsAndMarkup(CancellationToken.None),
            Cron.Daily, timeZoneOptions);

        RecurringJob.AddOrUpdate<ISyncCalendarService>("SyncCalendar", "task-mining",
            x => x.SyncCalendar(),
            Cron.Daily, timeZoneOptions);

        // Runs every 30 minutes from 10:00 to 17:30 on Monday through Friday.
        RecurringJob.AddOrUpdate<IRecorderCalendarService>("SyncWithExternalCalendar", "task-mining",
            x => x.SyncWithExternalCalendar(CancellationToken.None), "*/30 10-17 * * 1-5",
            timeZoneOptions);
        
        // Runs daily at 02:00 in the time zone from the options.
        RecurringJob.AddOrUpdate<WelveLia.TaskMining.Orchestration.ITaskMiningOrchestrationService>(
            "TaskMining.RunScheduled",
            "task-mining",
            service => service.RunScheduledAsync(CancellationToken.None),
            Cron.Daily(2),
            timeZoneOptions);
    }
}
