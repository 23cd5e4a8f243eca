/*
 * Scoped contract for reading and writing application settings. Most getters return a Settings
 * object for one area, such as LDAP, passwords, security logs, allocation or the login page. Some
 * return typed forms such as LdapSettings, AllocationSettings or ChatAiSettings, and others reduce
 * a setting to a bool, an int or a byte count. Settings are saved by key through
 * CreateOrUpdateSettingAsync and can be read one key at a time or all at once as string-keyed
 * dictionaries.
 */
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Notifications.Email.Interfaces;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.SerializationTypes;

namespace WelveLia.Services.Interfaces;

public interface ISettingsService : IScopedService
{
    Task CreateOrUpdateSettingAsync(Settings newSettings, string settingsKey);
    Task<LdapSettings> GetTypedLdapSettings();
    Task<Settings> GetActiveDirectoryGroupImportSettings();
    Task<Settings> GetPasswordPolicySettings(CancellationToken cancellationToken = default);
    Task<Settings> GetSecurityLogsSettings();
    Task<Settings> GetMapTrailsSettings();
    Task<Settings> GetAdLoginSettings();
    Task<Settings> GetAllocationSettings();
    Task<AllocationSettings> GetTypedAllocationSettings();
    Task<ChatAiSettings> GetChatAiSettings();
    Task<long> GetStorageCapacityBytes(CancellationToken cancellationToken = default);
    Task<Settings> GetAgreementSettings(CancellationToken cancellationToken = default);
    Task<Settings> GetTaskMonitorSettings();
    Task<Settings> GetFailedAccessSettings();
    Task<Settings> GetLoginPageSettings();
    Task<Dictionary<string, Settings>> GetSettingByKeyAsync(int settingsKey, CancellationToken cancellationToken = default);
    Task<Dictionary<string, Settings>> GetAllSettingsAsync(CancellationToken cancellationToken = default);
    Task<int> GetTokenLifetimeSettingValue(string setting, CancellationToken cancellationToken);
    Task<bool> GetRefreshTokenEnabled(string setting, CancellationToken cancellationToken);
    Task<Settings> GetSettingsByKeyAsync(SettingsKey settingsKey, CancellationToken cancellationToken = default);
    Task<IMailSettings> GetMailSettingsObjectAsync(CancellationToken cancellationToken = default);
    Task<bool> GetSecurityRuleDisabledSettings(CancellationToken cancellationToken = default);
    Task<bool> IsSettingEnabled(SettingsKey settingsKey);
    Task<bool> IsApprovalEnabled(CancellationToken cancellationToken);
    /// <summary>
    /// Registers the Tm recurring jobs in Hangfire, given a service scope and RecurringJobOptions
    /// that carry the time zone; RemoveTmRecurringJobs is its counterpart.
    /// </summary>
    void AddTmRecurringJobs(IServiceScope scope, RecurringJobOptions timeZoneOptions);
    void RemoveTmRecurringJobs();
    Task<bool> IsAutoNumber(CancellationToken cancellationToken = default);
}
