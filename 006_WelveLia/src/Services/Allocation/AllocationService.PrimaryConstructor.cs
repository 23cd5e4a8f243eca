using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Allocation;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation;

/// <summary>
/// Represents the allocation management service.
/// </summary>
/// <param name="ProcessDb">The process database.</param>
/// <param name="Localizer">The localizer.</param>
/// <param name="AllocationSettingsService">The process allocation settings service.</param>
/// <param name="GuardService">The entity read guard service.</param>
/// <param name="QueryExecService">The query execution service.</param>
public partial class AllocationService(
    PSDatabaseContext ProcessDb,
    IStringLocalizer<SharedResource> Localizer,
    IAllocationSettingsService AllocationSettingsService,
    IEntityReadGuardService GuardService,
    IQueryExecService QueryExecService) : IAllocationService, IScopedService
{
    /// <summary>
    /// Retrieves all allocation entries for the specified organizational structure, including
    /// related hierarchy and data set information.
    /// </summary>
    /// <param name="orgStructure">The organizational structure for which to retrieve allocation entries.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>
    /// A read-only collection of allocation entries for the specified organizational structure.
    /// If there are no entries, the collection will be empty.
    /// </returns>
    public async Task<IReadOnlyCollection<AllocationEntry>> GetAllocationEntries(
        OrganizationalStructure orgStructure,
        CancellationToken cancellationToken = default)
    {
        // Settings are read first so that entries whose map level is below the configured minimum
        // stay hidden. UpdateSettings deletes such entries when the minimum is raised.
        var allocationSettingsDto = await AllocationSettingsService.GetSettingsOrDefault(cancellationToken);

        return await ProcessDb.AllocationEntries
                              .Include(p => p.Map).ThenInclude(p => p.ProcessLevel)
                              .Include(p => p.Map).ThenInclude(p => p.Hierarchy)
                              .Include(p => p.Source)
                              .Include(p => p.TargetNode)
                              .Where(p => p.StructureId == orgStructure.Id && p.Map.Level >= allocationSettingsDto.MinProcessLevelNumber)
                              .OrderBy(p => p.Map.HierarchyCode).ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// Applies the specified allocation changes asynchronously, including updating full-time equivalent (FTE) values and
    /// mapping organizational units.
    /// </summary>
    /// <remarks>
    /// This method performs all changes within a single transaction. If any step fails, all changes are
    /// rolled back and the exception is rethrown. At least one of updateFteActions, bindings or unbinds must be non-null for the
    /// operation to have an effect.
    /// </remarks>
    /// <param name="orgStructure">The organizational structure to which the allocation changes will be applied.</param>
    /// <param name="settings">The allocation settings that define how FTE and mapping should be processed. Cannot be null.</param>
    /// <param name="updateFteActions">An optional collection of actions specifying FTE updates to be applied. May be null if no FTE updates are required.</param>
    /// <param name="bindings">An optional collection of actions specifying new organizational unit mappings to create. May be null if no new mappings are
    /// required.</param>
    /// <param name="unbinds">An optional collection of actions specifying mappings to unbind. May be null if no unbinds are required.</param>
    /// <param name="cancellationToken">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the allocation maps of the bound organizational units, paired with their hierarchy codes.</returns>
    public async Task<IReadOnlyCollection<ValueTuple<LTree, AllocationBindMapDto>>> ApplyAllocationChanges(
        OrganizationalStructure orgStructure,
        AllocationSettingsDto settings,
        IReadOnlyCollection<AllocationUpdateFteDto>? updateFteActions,
        IReadOnlyCollection<AllocationBindMapDto>? bindings,
        IReadOnlyCollection<AllocationUnbindMapDto>? unbinds,
        CancellationToken cancellationToken = default)
    {
        // With nothing to apply, no transaction is opened and an empty result is returned.
        if (updateFteActions is null && bindings is null && unbinds is null) return [];

        // The batch UPDATE and ExecuteDeleteAsync bypass the change tracker and run at once. This
        // transaction is what ties them to the later SaveChangesAsync, so all of them commit or
        // none do.
        await using var transaction = await ProcessDb.Database.BeginTransactionAsync(cancellationToken);
        try
        {
            if (updateFteActions is not null)
            {
                // Each action becomes one UPDATE that overwrites both Fte and Level. LastUpdate
                // and UpdateUser are stamped per row with UTC time and the current username.
                await ProcessDb.Database.ExecuteSqlUpdateBatchAsync(updateFteActions
                    .Select(p => (
                        $"""
                         UPDATE "Allocation"."Map" SET "Fte"=@fte, "Level"=@level, "LastUpdate"=@upd, "UpdateUser"=@upu WHERE "Id" = @id
                         """,
                        new NpgsqlParameter(nameof(AllocationUpdateFteDto.Id), p.Id),
                        new NpgsqlParameter("fte", p.Fte),
                        new NpgsqlParameter("level", p.Level),
                        new NpgsqlParameter("upd", DateTimeOffset.UtcNow),
                        new NpgsqlParameter("upu", ProcessDb.UsernameAccessor.Username)
                    )), cancellationToken);
            }

            // Stays empty when bindings is null, so the final query then returns no maps.
            Guid[] bindOrgUnitIds = [];
            if (bindings is not null)
            {
                List<AllocationEntry> allocationEntries = [];
                ProcessDb.ChangeTracker.AutoDetectChangesEnabled = false;
                // Only org units in this structure that match a binding's target code and
                // hierarchy, and that the guard lets the user read, can be bound.
                var bindCodes = bindings.Select(a => a.TargetCode).Distinct().ToArray();
                var bindHierarchyIds = bindings.Select(a => a.HierarchyId).Distinct().ToArray();
                bindOrgUnitIds = (await GuardService.GetReadableOrganizationUnits(
                        ProcessDb.OrganizationUnits.Where(p => p.StructureId == orgStructure.Id
                            && bindCodes.Contains(p.NodeCode) && bindHierarchyIds.Contains(p.HierarchyId)),
                        cancellationToken)).AsEnumerable()
                    .Where(p => bindings.Any(a => p.NodeCode == a.TargetCode && p.HierarchyId == a.HierarchyId))
                    .Select(p => p.Id).ToArray();

                if (bindOrgUnitIds.Length > 0)
                {
                    foreach (var binding in bindings)
                    {
                        // A binding is applied only if its TargetOrgUnitId is among the ids found
                        // by code and hierarchy. A mismatched or unreadable target is skipped
                        // silently.
                        if (!bindOrgUnitIds.Contains(binding.TargetOrgUnitId)) continue;

                        var dataSource = await GetAllocationSourceData(binding.DataSourceId, cancellationToken);
                        var hierarchyOrgUnitIdsBySourceRow = await GetOrgUnitIdGroupedByAllocationHierarchy(binding.TargetOrgUnitId,
                            dataSource.AllocationSourceRowsTaggedWithHierarchyName, cancellationToken);

                        // Source rows are grouped by value ignoring case, so "A" and "a" produce
                        // one entry. Groups with no business process rows are skipped.
                        foreach (var sourceRow in dataSource.AllocationSourceRowsTaggedWithHierarchyName.GroupBy(p => p.ColumnValue, StringComparer.OrdinalIgnoreCase))
                        {
                            if (!dataSource.BusinessProcessRowIdsBySourceRowValue
                                    .TryGetValue(sourceRow.Key, out var businessProcessFoundInSourceRows)) continue;

                            // The "nlevel" check ignores case. With it, the code is the business
                            // process space plus the raw group key, e.g. space "S" and key "1.2"
                            // give "S.1.2". Otherwise the group's values go through
                            // SatinizeOrderingAllocationHierarchyCode. The structure's
                            // BusinessProcess must be loaded, or this throws.
                            var hierarchyCodeValue = settings.InputFormat.Equals("nlevel", StringComparison.OrdinalIgnoreCase)
                                ? $"{orgStructure.BusinessProcess!.Space}.{sourceRow.Key}"
                                : $"{orgStructure.BusinessProcess!.Space}.{sourceRow.Select(p => p.ColumnValue).SatinizeOrderingAllocationHierarchyCode()}";

                            // Dots become '/' before parsing, e.g. "S.1.2" is parsed as "S/1/2".
                            var nlevelPath = LTree.Parse(hierarchyCodeValue.Replace('.', '/'));
                            // Coefficient and base FTE field are copied into the new map from the
                            // settings passed in at bind time.
                            var allocationEntry = new AllocationEntry
                            {
                                SourceId = binding.DataSourceId,
                                StructureId = orgStructure.Id,
                                TargetNodeId = binding.TargetOrgUnitId,
                                ProcessBusinessIds = businessProcessFoundInSourceRows,
                                Map = new()
                                {
                                    AllocationCoefficient = settings.Coefficient,
                                    BaseFteDataSetFieldId = settings.BaseFtePropertyFieldId,
                                    StructureId = orgStructure.Id,
                                    HierarchyId = binding.HierarchyId,
                                    NodeCode = binding.TargetCode,
                                    HierarchyCode = nlevelPath,
                                    Ancestors = [.. sourceRow
                                        .Where(p => hierarchyOrgUnitIdsBySourceRow.TryGetValue(
                                            new OrgStructureHierarchyKeyDto(binding.HierarchyId!.Value, p.HierarchyName), out var bindOrgUnitIdBySourceRows)
                                            && bindOrgUnitIdBySourceRows.Contains(binding.TargetOrgUnitId))]
                                }
                            };

                            allocationEntries.Add(allocationEntry);
                            // The slice starts at the first dot, so the space prefix is dropped
                            // and the dot kept, e.g. "S.1.2" gives ".1.2".
                            GetPathFromLastLabel(hierarchyCodeValue[hierarchyCodeValue.IndexOf('.')..], sourceRow)
                                .ForEach(path => allocationEntry.Map.ProcessPath.Add(path.ColumnValue));
                        }
                    }
                }

                // Add marks the entries as Added even with change detection off. They are written
                // by SaveChangesAsync below.
                await ProcessDb.AllocationEntries.AddRangeAsync(allocationEntries, cancellationToken);
            }

            // This delete runs before SaveChangesAsync, so maps created by bindings in this same
            // call cannot be removed by it.
            if (unbinds is not null)
            {
                var unbindIds = unbinds.Select(a => a.Id).ToArray();
                await ProcessDb.AllocationMaps.Where(p => unbindIds.Contains(p.Id)).ExecuteDeleteAsync(cancellationToken);
            }

            await ProcessDb.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            // Read after commit. The result holds every map targeting the bound org units, not
            // only those created in this call.
            return ProcessDb.AllocationMaps
                            .Where(m => bindOrgUnitIds.Contains(m.TargetNodeId!.Value))
                            .Select(p => ValueTuple.Create(p.HierarchyCode, new AllocationBindMapDto
                            {
                                Id = p.Id,
                                HierarchyCode = p.HierarchyCode.ToString(),
                                Level = p.Level,
                                NodeCode = p.NodeCode,
                                Description = p.Description,
                                Fte = p.Fte,
                                Ancestors = p.Ancestors!.Select(p => LTree.Parse(p.ToString().Replace('.', '/'))).ToList()
                            }))
                            .ToArray();
        }
        catch
        {
            // Rollback covers the raw updates, the delete and any saved entries. The bare throw
            // keeps the original stack.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
