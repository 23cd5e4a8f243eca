/*
 * Builds an AdministrationMetrics telemetry snapshot from stored settings and table counts.
 * GetMetrics loads all settings sections once and reads string values from named sections. When a
 * value is null it substitutes a string default, then parses the result into a number, a boolean
 * or an enum. Feature flags come from separate IsSettingEnabled calls, and counts come from EF
 * Core queries on the injected context. Every call is awaited one after another.
 */
using System.Text.Json;
using WelveLia.Services.Interfaces.Telemetry;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Extensions;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.Domain.Core.Licensing.Enums;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Identity.Enums;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers;

internal sealed class AdministrationMetricsProvider : IAnalyticMetricsProvider<AdministrationMetrics>, IScopedService
{
    private PSDatabaseContext _dataContext;
    private ISettingsService _settingsService;

    /// <summary>
    /// The defaults are strings rather than typed values because they go through the same
    /// int.Parse, bool.Parse or ParseOrDefault step as stored values; for example, a null
    /// TokenLifeTime becomes "0" and then 0.
    /// </summary>
    const string DefaultNumber = "0";
    const string DefaultBoolean = "false";
    const string DefaultNumbering = "none";

    public AdministrationMetricsProvider(PSDatabaseContext dataContext, ISettingsService settingsService)
    {
        _dataContext = dataContext;
        _settingsService = settingsService;
    }

    public async Task<AdministrationMetrics> GetMetrics(CancellationToken token)
    {
        var settingsResult = await _settingsService.GetAllSettingsAsync(token);

        var tokenSettings = settingsResult["tokenlifetime"];
        var number = settingsResult["number"];
        var logSettings = settingsResult["maptrails"];
        var storageSettings = settingsResult["StorageCapacity"];
        var auditArchivingSettings = settingsResult["AuditArchiving"];

        // The ?? fallback covers only a null Value; the section and key lookups are plain indexers
        // with no fallback of their own.
        string tokenLifetime = tokenSettings.Setting["TokenLifeTime"].Value ?? DefaultNumber;
        string inactivityTimeout = tokenSettings.Setting["InactivityTime"].Value ?? DefaultNumber;
        string storageSize = storageSettings.Setting["Capacity"].Value ?? DefaultNumber;

        string mapNumbering = number.Setting["Type"].Value ?? DefaultNumbering;
        string logRetention = logSettings.Setting["MapAuditLogsLifetime"].Value ?? DefaultNumber;
        string tokenRefreshEnabled = tokenSettings.Setting["EnabledRefreshToken"].Value ?? DefaultBoolean;
        // Feature flags are read through IsSettingEnabled rather than from settingsResult, and
        // these calls are not given the cancellation token.
        bool smptEnabled = await _settingsService.IsSettingEnabled(SettingsKey.mail);
        bool aiEnabled = await _settingsService.IsSettingEnabled(SettingsKey.chatAi);
        bool rulesEnabled = await _settingsService.IsSettingEnabled(SettingsKey.securityrules);
        bool registryEnabled = await _settingsService.IsSettingEnabled(SettingsKey.ProcessRegistry);


        // The counts run one at a time because a single EF Core DbContext does not support
        // concurrent queries.
        int rolesCount = await _dataContext.Roles.CountAsync(token);
        int groupsCount = await _dataContext.Groups.CountAsync(token);
        int accessRulesCount = await _dataContext.AccessRules.CountAsync(token);
        int licenseRulesCount = await _dataContext.LicenseAllocationRules.CountAsync(token);
        // Only Ldap connectors are counted, and other connector types are ignored.
        int ldapConnectors = await _dataContext.UserConnectors.Where(conn => conn.Type == UserConnectorType.Ldap).CountAsync(token);

        // Each AuditLogType name selects a sub-section of AuditArchiving and reads its
        // storagePeriod value. If the section, the entry or the value is missing anywhere along
        // the null-conditional chain, the result is "0", so that type maps to 0 days.
        var logRetentionDict = Enum.GetValues<AuditLogType>().ToDictionary(type => type, type =>
            int.Parse(auditArchivingSettings?.Setting.GetValueOrDefault(type.ToString())?.Settings?.GetValueOrDefault("storagePeriod")?.Value ?? DefaultNumber));

        // The same lookup reads the Enabled value instead; a missing link gives "false", and
        // bool.Parse accepts "true" or "false" in any letter case.
        var logArchiveEnabledDict = Enum.GetValues<AuditLogType>().ToDictionary(type => type, type =>
            bool.Parse(auditArchivingSettings?.Setting.GetValueOrDefault(type.ToString())?.Settings?.GetValueOrDefault("Enabled")?.Value ?? DefaultBoolean));

        // int.Parse and bool.Parse throw on text that is not a plain integer or boolean, so one
        // malformed stored setting makes GetMetrics fail instead of falling back to a default.
        return new AdministrationMetrics
        {
            AiEnabled = aiEnabled,
            SmtpEnabled = smptEnabled,
            AccessRulesEnabled = rulesEnabled,
            ProcessRegistryEnabled = registryEnabled,
            LogRetentionDays = logRetentionDict,
            EventArchivingEnabled = logArchiveEnabledDict,
            FileStorageSize = int.Parse(storageSize),
            TokenLifetimeMinutes = int.Parse(tokenLifetime),
            ProcessEventLogRetentionDays = int.Parse(logRetention),
            InactivityTimeoutMinutes = int.Parse(inactivityTimeout),
            MapNumbering = mapNumbering.ParseOrDefault<MapNumbering>(),
            AutoTokenRefreshEnabled = bool.Parse(tokenRefreshEnabled),
            CountRoles = rolesCount,
            CountGroups = groupsCount,
            CountAccessRules = accessRulesCount,
            CountRulesLicense = licenseRulesCount,
            CountLdapConnectors = ldapConnectors
        };

    }
}
