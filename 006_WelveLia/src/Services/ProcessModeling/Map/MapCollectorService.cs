/*
 * Permanently removes data that was soft-deleted before a cutoff, either per branch or per whole
 * map, using the injected database context. Each public method first finds candidate ids by
 * reading DeletedOn with query filters ignored, then runs a series of bulk ExecuteDeleteAsync
 * statements inside one transaction. Nothing is deleted unless every statement succeeds: on
 * failure the transaction is rolled back and the exception is rethrown. The branch cleanup reads
 * its age limit from map trail settings, while the map cleanup uses a fixed three-day age.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.ProcessModeling.Map;

public class MapCollectorService
{
    private readonly ISettingsService                    _settingsService;
    private readonly ILogger<MapCollectorService>        _logger;
    private readonly IDateTimeProvider                   _dateTimeProvider;
    /// <summary>
    /// Both cleanup methods open their transaction on this context, so they should not run
    /// concurrently on the same instance.
    /// </summary>
    private readonly PSDatabaseContext                   _databaseContext;

    public MapCollectorService(
        ISettingsService                 settingsService,
        ILogger<MapCollectorService>     logger,
        IDateTimeProvider                dateTimeProvider,
        PSDatabaseContext                databaseContext)
    {
        _settingsService = settingsService;
        _logger = logger;
        _dateTimeProvider = dateTimeProvider;
        _databaseContext = databaseContext;
    }

    /// <summary>
    /// Полностью удаляет данные веток, которые были удалены (soft-deleted) раньше
    /// чем MapAuditLogsLifetime дней назад.
    /// Ветки с живыми потомками пропускаются.
    /// </summary>
    public async Task CleanupDeletedBranchData()
    {
        var settings = await _settingsService.GetMapTrailsSettings();
        // A value that is not an integer, or is zero or negative, disables the cleanup entirely
        // rather than deleting everything.
        if (!int.TryParse(settings.Setting["MapAuditLogsLifetime"].Value, out var auditLogsLifetime) || auditLogsLifetime <= 0)
        {
            _logger.LogDebug("MapAuditLogsLifetime is not configured or <= 0, skipping branch data cleanup");
            return;
        }

        // With a lifetime of 30, the cutoff is thirty days before UtcNow. The comparison below is
        // strict, so a branch deleted exactly at the cutoff is kept.
        var cutoffDate = _dateTimeProvider.UtcNow.AddDays(-auditLogsLifetime);

        // --- Кандидаты: удалённые ветки ---
        var branchCandidates = await _databaseContext.Branches
            .IgnoreQueryFilters()
            .Where(b => b.DeletedOn != null && b.DeletedOn < cutoffDate)
            .Select(b => new { b.Id, b.MapId })
            .ToListAsync();

        if (branchCandidates.Count == 0)
        {
            _logger.LogDebug("No branches eligible for data cleanup (cutoff: {CutoffDate})", cutoffDate);
            return;
        }

        // The hash set removes duplicates, and its Contains is translated into an SQL membership
        // test.
        var candidateIds = branchCandidates.Select(b => b.Id).ToHashSet();

        // --- Защита: ветки с живыми потомками → пропускаем данные ---
        var protectedParentIds = await _databaseContext.Branches
            .Where(b => b.ParentBranchId != null && candidateIds.Contains(b.ParentBranchId.Value))
            .Select(b => b.ParentBranchId!.Value)
            .Distinct()
            .ToListAsync();

        // Set difference keeps only candidates that no visible branch points to as its parent.
        var safeBranchIds = candidateIds.Except(protectedParentIds).ToList();

        if (safeBranchIds.Count == 0)
        {
            _logger.LogInformation("All {Count} candidate branches have live descendants, skipping cleanup", candidateIds.Count);
            return;
        }

        if (protectedParentIds.Count > 0)
        {
            // Distinct above means each protected branch is counted once, even if it has several
            // live children.
            _logger.LogWarning(
                "Skipped {SkippedCount} branches with live descendants out of {TotalCount} candidates",
                protectedParentIds.Count, candidateIds.Count);
        }

        _logger.LogInformation(
            "Starting branch data cleanup: {Count} branches deleted before {CutoffDate}",
            safeBranchIds.Count, cutoffDate);

        // ExecuteDeleteAsync runs SQL directly and bypasses the change tracker. The explicit
        // transaction is what makes all of the deletes below succeed or fail together.
        await using var transaction = await _databaseContext.Database.BeginTransactionAsync();

        try
        {
            // --- Проекционные таблицы ---
            await _databaseContext.PropertyCascadeEdges
                .Where(e => safeBranchIds.Contains(e.BranchId))
                .ExecuteDeleteAsync();

            await _databaseContext.AnalyticEffectivePropertyValues
                .Where(v => safeBranchIds.Contains(v.BranchId))
                .ExecuteDeleteAsync();

            // MapLinkEdges, MapReferenceEdges and MapProjections ignore query filters here, so
            // rows hidden by a global filter are deleted as well.
            await _databaseContext.MapLinkEdges
                .IgnoreQueryFilters()
                .Where(e => safeBranchIds.Contains(e.BranchId))
                .ExecuteDeleteAsync();

            await _databaseContext.MapReferenceEdges
                .IgnoreQueryFilters()
                .Where(e => safeBranchIds.Contains(e.BranchId))
                .ExecuteDeleteAsync();

            await _databaseContext.MapProjections
                .IgnoreQueryFilters()
                .Where(p => safeBranchIds.Contains(p.BranchId))
                .ExecuteDeleteAsync();

            // --- Указатели и очереди ---
            await _databaseContext.ActivePointers
                .Where(p => safeBranchIds.Contains(p.BranchId))
                .ExecuteDeleteAsync();

            await _databaseContext.ProjectionOutbox
                .Where(p => safeBranchIds.Contains(p.BranchId))
                .ExecuteDeleteAsync();

            // --- Event Store ---
            await _databaseContext.Snapshots
                .Where(s => safeBranchIds.Contains(s.BranchId))
                .ExecuteDeleteAsync();

            await _databaseContext.Events
                .Where(e => safeBranchIds.Contains(e.BranchId))
                .ExecuteDeleteAsync();

            await transaction.CommitAsync();

            _logger.LogInformation(
                "Branch data cleanup completed: {Count} branches cleaned", safeBranchIds.Count);
        }
        catch (Exception ex)
        {
            // Rolling back and rethrowing leaves the database unchanged and lets the caller see
            // the failure.
            await transaction.RollbackAsync();
            _logger.LogError(ex, "Branch data cleanup failed, transaction rolled back");
            throw;
        }
    }

    /// <summary>
    /// Полностью удаляет все данные о картах, которые были удалены (soft-deleted)
    /// более 3 дней назад. Карта считается удаленной, если у неё заполнено DeletedOn.
    /// </summary>
    public async Task CleanupDeletedMaps()
    {
        // The age limit here is a fixed three days and is not read from settings, unlike the
        // branch cleanup.
        var cutoffDate = _dateTimeProvider.UtcNow.AddDays(-3);

        // Находим все карты, удалённые более 3 дней назад
        var deletedMapIds = await _databaseContext.Maps
            .IgnoreQueryFilters()
            .Where(m => m.DeletedOn != null && m.DeletedOn < cutoffDate)
            .Select(m => m.Id)
            .ToListAsync();

        if (!deletedMapIds.Any())
        {
            _logger.LogDebug("No maps to permanently delete");
            return;
        }

        _logger.LogInformation("Starting permanent deletion of {Count} maps deleted before {CutoffDate}", 
            deletedMapIds.Count, cutoffDate);
        
        // Every table tied to the selected maps is cleared in one transaction, so a map is never
        // left half-deleted.
        await using var transaction = await _databaseContext.Database.BeginTransactionAsync();
        
        try
        {
            await _databaseContext.MapProjections
                .IgnoreQueryFilters()
                .Where(p => deletedMapIds.Contains(p.MapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.PropertyTemplateSnapshots
                .Where(p => deletedMapIds.Contains(p.MapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.PropertyCascadeEdges
                .Where(p => deletedMapIds.Contains(p.MapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.AnalyticEffectivePropertyValues
                .Where(p => deletedMapIds.Contains(p.MapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.ProductPropertyValues
                .Where(p => deletedMapIds.Contains(p.MapId))
                .ExecuteDeleteAsync();
            
            // A link edge is removed if either its parent or its child map is being deleted, so no
            // edge is left pointing at a removed map.
            await _databaseContext.MapLinkEdges
                .Where(e => deletedMapIds.Contains(e.ParentMapId) || deletedMapIds.Contains(e.ChildMapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.AnalyticHierarchies
                .Where(h => deletedMapIds.Contains(h.MapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.ProductHierarchies
                .Where(h => deletedMapIds.Contains(h.MapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.ActivePointers
                .Where(p => deletedMapIds.Contains(p.MapId))
                .ExecuteDeleteAsync();
            
            // The outbox, events and snapshots are matched by AggregateId against map ids, not by
            // a MapId column.
            await _databaseContext.ProjectionOutbox
                .Where(p => deletedMapIds.Contains(p.AggregateId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.PublishedVersions
                .Where(p => deletedMapIds.Contains(p.MapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.Events
                .Where(e => deletedMapIds.Contains(e.AggregateId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.Snapshots
                .Where(s => deletedMapIds.Contains(s.AggregateId))
                .ExecuteDeleteAsync();
            
            // Branches and Maps are deleted last, after the rows that reference them.
            // IgnoreQueryFilters is needed because these rows are the soft-deleted ones.
            await _databaseContext.Branches
                .IgnoreQueryFilters()
                .Where(b => deletedMapIds.Contains(b.MapId))
                .ExecuteDeleteAsync();
            
            await _databaseContext.Maps
                .IgnoreQueryFilters()
                .Where(m => deletedMapIds.Contains(m.Id))
                .ExecuteDeleteAsync();
            
            await transaction.CommitAsync();
            
            _logger.LogInformation("Permanently deleted {Count} maps and all related data", deletedMapIds.Count);
        }
        catch (Exception ex)
        {
            // The rollback undoes every bulk delete already run in this call before the exception
            // propagates.
            await transaction.RollbackAsync();
            _logger.LogError(ex, "Failed to permanently delete maps");
            throw;
        }
    }
}
