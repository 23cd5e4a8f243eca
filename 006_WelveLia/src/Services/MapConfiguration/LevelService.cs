/*
 * Manages level settings in the database. New levels are added on top of a numbered sequence, and
 * a level's name and enabled notations can be updated. The service reports which maps use a level
 * and deletes only the highest level, and only when nothing uses it. Create and Update both go
 * through SetLevel, which validates the name and replaces the notation set before the caller
 * saves. Delete is serialized by a static semaphore and calls GetUsages before removing the row.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using WelveLia.Shared.Extensions;

namespace WelveLia.Services.MapConfiguration;

public partial class LevelService : WelveLia.Services.Interfaces.ILevelService, WelveLia.Common.Interfaces.IScopedService
{
    private Microsoft.Extensions.Localization.IStringLocalizer<WelveLia.SharedResource> _localizer;
    private const uint MAX_LEVEL_NAME_LENGTH = 255u;
    /// <summary>
    /// Static, so every LevelService instance in the process shares it; a count of 1 lets only one
    /// Delete proceed at a time.
    /// </summary>
    private static readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);
    private readonly WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext _dbContext;
    private readonly WelveLia.Application.Common.Caching.ICacheService _cache;
    private readonly WelveLia.Services.Interfaces.ISystemStaticRulesService _staticRulesService;

    public LevelService(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext dbContext, WelveLia.Application.Common.Caching.ICacheService cache, WelveLia.Services.Interfaces.ISystemStaticRulesService staticRulesService, Microsoft.Extensions.Localization.IStringLocalizer<WelveLia.SharedResource> localizer)
    {
        _localizer = localizer;
        _dbContext = dbContext;
        _cache = cache;
        _staticRulesService = staticRulesService;
    }

    public async Task Delete(int id, CancellationToken cancellationToken = default)
    {
        // Waits at most 60 seconds. On timeout, locked is false and the method continues without
        // holding the semaphore, so finally must skip Release. A cancellation throws here, before
        // the try block.
        var locked = await _semaphoreSlim.WaitAsync(TimeSpan.FromSeconds(60), cancellationToken);
        try
        {
            var level = await _dbContext.LevelSettings.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                ?? throw new WelveLia.Application.Exceptions.NotFoundException(_localizer["LevelNotFound"]);

            // The level was just found, so the table is not empty and FirstAsync has a row. With
            // levels 1, 2 and 3, only the id of level 3 matches.
            var lastLevelId = await _dbContext.LevelSettings
                .OrderByDescending(p => p.LevelNumber)
                .Select(p => p.Id)
                .FirstAsync(cancellationToken);
            if (level.Id != lastLevelId)
            {
                throw new WelveLia.Application.Exceptions.BusinessValidationException(_localizer["CannotDeleteLevel"]);
            }

            // GetUsages looks the level up again by id, then searches branches for maps on its
            // number.
            var usages = await GetUsages(level.Id, cancellationToken);
            if (usages.NotEmpty())
            {
                throw new WelveLia.Application.Exceptions.BusinessValidationException(_localizer["CannotDeleteLevelWithUsages"]);
            }

            _dbContext.LevelSettings.Remove(level);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        finally
        {
            if (locked)
            {
                _semaphoreSlim.Release();
            }
        }
    }

    public async Task<int> GetCount(CancellationToken cancellationToken)
    {
        return await _dbContext.LevelSettings.CountAsync(cancellationToken);
    }

    public async Task<IReadOnlyCollection<WelveLia.Application.DTOs.ProcessModeling.MapConfiguration.LevelUsageDto>> GetUsages(int id, CancellationToken cancellationToken = default)
    {
        var level = await _dbContext.LevelSettings.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
            ?? throw new WelveLia.Application.Exceptions.NotFoundException(_localizer["LevelNotFound"]);

        // Branches are matched through their map's Level against this LevelNumber and grouped by
        // map. Each group keeps only its most recently created branch, giving one usage per map.
        var usages = await _dbContext.Branches
            .Where(p => p.Map != null && (int)p.Map.Level == (byte)level.LevelNumber)
            .GroupBy(p => p.MapId)
            .Select(p => new
            {
                MapId = p.Key,
                LastCreated = p
                    .OrderByDescending(x => x.CreatedAt)
                    .Select(x => new { BranchId = x.Id, MapTitle = x.Map.Title, MapIdentifier = x.Map.Identifier })
                    .First()
            })
            .ToArrayAsync(cancellationToken);

        // Yields an empty collection when no branch matches, which is what lets Delete proceed.
        return [.. usages.Select(p => new WelveLia.Application.DTOs.ProcessModeling.MapConfiguration.LevelUsageDto(p.MapId, p.LastCreated.BranchId, p.LastCreated.MapTitle, p.LastCreated.MapIdentifier))];
    }
    public async Task<int> Create(WelveLia.Application.DTOs.ProcessModeling.MapConfiguration.LevelCrudDto dto, CancellationToken cancellationToken = default)
    {
        // A new level always goes after the highest one; Delete takes them off from the top.
        var last = await _dbContext.LevelSettings.MaxAsync(p => (int?)p.LevelNumber, cancellationToken) ?? 0;
        // With levels 1 to 3, the new level gets number 4 and, without a name in the DTO, the name
        // "4". An empty table gives 1.
        var level = new WelveLia.Domain.ProcessModeling.Entities.Configuration.LevelSetting { LevelNumber = last + 1, Name = dto.Name ?? $"{last + 1}", Notations = [], NotationElements = [], Templates = [] };
        await SetLevel(level, dto, cancellationToken);
        _dbContext.LevelSettings.Add(level);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return level.Id;
    }

    public async Task Update(int id, WelveLia.Application.DTOs.ProcessModeling.MapConfiguration.LevelCrudDto dto, CancellationToken cancellationToken = default)
    {
        // Loads the current notations so that SetLevel's replacement list is compared against the
        // existing links when saving.
        var level = await _dbContext.LevelSettings.Include(p => p.Notations).FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
            ?? throw new WelveLia.Application.Exceptions.NotFoundException(_localizer["LevelNotFound"]);
        await SetLevel(level, dto, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private async Task SetLevel(WelveLia.Domain.ProcessModeling.Entities.Configuration.LevelSetting level, WelveLia.Application.DTOs.ProcessModeling.MapConfiguration.LevelCrudDto dto, CancellationToken cancellationToken)
    {
        // A null name leaves the current name unchanged. Whitespace or more than 255 characters is
        // rejected.
        if (dto.Name != null)
        {
            if (string.IsNullOrWhiteSpace(dto.Name) || dto.Name.Length > MAX_LEVEL_NAME_LENGTH)
                throw new WelveLia.Application.Exceptions.BusinessValidationException(_localizer["InvalidLevelName"]);
            level.Name = dto.Name;
        }
        // A null id list becomes empty and clears all notations. Ids with no matching notation are
        // simply not loaded.
        var ids = dto.EnabledNotationIds ?? [];
        level.Notations = await _dbContext.Notations.Where(n => ids.Contains(n.Id)).ToListAsync(cancellationToken);
    }
}
