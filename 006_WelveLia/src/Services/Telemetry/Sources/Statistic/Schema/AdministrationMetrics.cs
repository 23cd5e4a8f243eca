/*
 * Administration block of the statistics export: a settings snapshot, entity counts, and retention
 * and archiving per audit log type. Every property is required and init-only, so all of them are
 * set at construction.
 */
using WelveLia.Domain.Core.Audit.Enums;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Schema;

public readonly struct AdministrationMetrics
{
    public required int TokenLifetimeMinutes { get; init; }
    public required int InactivityTimeoutMinutes { get; init; }
    public required bool AutoTokenRefreshEnabled { get; init; }
    public required bool SmtpEnabled { get; init; }
    public required bool AccessRulesEnabled { get; init; }
    public required int ProcessEventLogRetentionDays { get; init; }
    public required MapNumbering MapNumbering { get; init; }
    public required int FileStorageSize { get; init; }
    public required bool ProcessRegistryEnabled { get; init; }
    public required bool AiEnabled { get; init; }

    // Counts
    public required int CountGroups { get; init; }
    public required int CountRoles { get; init; }
    public required int CountAccessRules { get; init; }
    public required int CountRulesLicense { get; init; }

    public required int CountLdapConnectors { get; init; }

    // Log retention configuration
    public required Dictionary<AuditLogType, int> LogRetentionDays { get; init; }

    // Event archiving configuration
    public required Dictionary<AuditLogType, bool> EventArchivingEnabled { get; init; }
}
