/*
 * Declares two positional records for business process data: one for a single run's details, with
 * milestone timestamps and module results, and one for a process overview that combines
 * observability state, the last run, counts and ingestion snapshots.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Identity;
using WelveLia.PmmTools;
using System.Security.Claims;

namespace WelveLia.ApiControllers.Ai;

/// <summary>
/// CompletedAt, DurationMs and TriggeredByUserId are nullable, so a run can be represented without
/// them.
/// </summary>
public sealed record BusinessProcessRunDetailsDto(
    Guid Id,
    Guid BusinessProcessId,
    string Status,
    DateTime StartedAt,
    DateTime? CompletedAt,
    long? DurationMs,
    string TriggerSource,
    Guid? TriggeredByUserId,
    string ProcessName,
    string DataSourceType,
    int SignalCount,
    string Error,
    IReadOnlyDictionary<string, DateTime> Milestones,
    IReadOnlyList<DiscoveryModuleResultDto> Modules);

/// <summary>
/// ActiveIngestion and LastFailedIngestion are nullable snapshots, so either may be absent.
/// </summary>
public sealed record BusinessProcessOverviewDto(
    Guid Id,
    string Name,
    string Observability,
    DateTime? ObservabilityResumeAt,
    string ObservabilityReason,
    BusinessProcessRunSummaryDto LastRun,
    int TotalRunsCount,
    int FailedRunsCount,
    int UnreadAlertsCount,
    int ActiveDirectivesCount,
    int ActiveRulesCount,
    int RecentInsightsCount,
    string DataState,
    WelveLia.AI.Services.Ingestion.IngestionJobSnapshot? ActiveIngestion,
    WelveLia.AI.Services.Ingestion.IngestionJobSnapshot? LastFailedIngestion,
    bool IsAllowToEdit);
