/*
 * Reads and saves canvas property display settings, each keyed by a notation and an optional
 * level. GetAll loads every setting with its level and items, without change tracking, and maps
 * each one to a DTO. Save first turns the level number into a level setting id through
 * ResolveLevelSettingId. It then loads or creates the matching setting, replaces all of its items
 * and commits everything in one SaveChangesAsync. A null level number stands for the notation-wide
 * setting, which has a null LevelSettingId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.MapConfiguration;

/// <summary>
/// Сервис получения и сохранения настроек отображения свойств элементов на канвасе.
/// </summary>
public class CanvasPropertyDisplaySettingsService : ICanvasPropertyDisplaySettingsService, IScopedService
{
    private readonly PSDatabaseContext _dbContext;

    /// <summary>
    /// Инициализирует сервис настроек отображения свойств.
    /// </summary>
    /// <param name="dbContext">Контекст базы данных.</param>
    public CanvasPropertyDisplaySettingsService(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyCollection<CanvasPropertyDisplaySettingDto>> GetAll(CancellationToken cancellationToken = default)
    {
        // The Include calls load LevelSetting and Items in the same query, so the mapping below
        // can read them.
        var settings = await _dbContext.CanvasPropertyDisplaySettings.AsNoTracking()
            .Include(setting => setting.LevelSetting)
            .Include(setting => setting.Items)
            .ToArrayAsync(cancellationToken);

        // A setting with no level maps to a null level number. Items are sorted by SortOrder and
        // only the first six are kept: eight items with SortOrder 1 to 8 come out as 1 to 6.
        return settings.Select(setting => new CanvasPropertyDisplaySettingDto(
                setting.NotationId,
                setting.LevelSetting?.LevelNumber,
                setting.IsEnabled,
                setting.IsShowProperties,
                setting.Position,
                setting.BanCustomSettings,
                setting.Items.OrderBy(item => item.SortOrder).Take(6)
                    .Select(item => new CanvasPropertyDisplayItemDto(
                        item.PropertyTemplateId,
                        item.Color,
                        item.SortOrder)).ToArray()))
            .ToArray();
    }

    /// <inheritdoc />
    public async Task Save(CanvasPropertyDisplaySettingSaveDto dto, CancellationToken cancellationToken = default)
    {
        // A level number with no matching level is rejected, so it never reads or writes the
        // row of a save without a level.
        var levelSettingId = await ResolveLevelSettingId(dto.LevelNumber, cancellationToken);
        if (dto.LevelNumber.HasValue && !levelSettingId.HasValue)
        {
            throw new ArgumentException($"Level {dto.LevelNumber} not found.", nameof(dto));
        }
        // Items are included so the old items are tracked and can be removed below. When
        // levelSettingId is null, EF Core translates the equality to IS NULL, so this matches the
        // notation-wide row.
        var setting = await _dbContext.CanvasPropertyDisplaySettings.Include(entity => entity.Items)
            .FirstOrDefaultAsync(
                entity => entity.NotationId == dto.NotationId && entity.LevelSettingId == levelSettingId,
                cancellationToken);

        if (setting == null)
        {
            setting = new CanvasPropertyDisplaySetting
            {
                NotationId = dto.NotationId,
                LevelSettingId = levelSettingId
            };
            // AddAsync marks the new setting for insert; nothing is written until
            // SaveChangesAsync.
            await _dbContext.CanvasPropertyDisplaySettings.AddAsync(setting, cancellationToken);
        }
        else
        {
            // The old items are deleted so they are not left in the table next to the new list.
            _dbContext.CanvasPropertyDisplayItems.RemoveRange(setting.Items);
        }

        setting.IsEnabled = dto.IsEnabled;
        setting.IsShowProperties = dto.IsShowProperties;
        setting.Position = dto.Position;
        setting.BanCustomSettings = dto.BanCustomSettings;
        // The SortOrder values are stored as given, without renumbering, and every property in the
        // DTO is stored.
        setting.Items = dto.Properties.Select(property => new CanvasPropertyDisplayItem
        {
            PropertyTemplateId = property.PropertyTemplateId,
            Color = property.Color,
            SortOrder = property.SortOrder
        }).ToList();

        // This one call commits the item deletions, the insert or update of the setting and the
        // new items together.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// A null level number returns null at once. An unknown level number also returns null, and
    /// Save tells the two cases apart through dto.LevelNumber.
    /// </summary>
    private async Task<int?> ResolveLevelSettingId(int? levelNumber, CancellationToken cancellationToken)
    {
        if (!levelNumber.HasValue)
        {
            return null;
        }

        var level = await _dbContext.LevelSettings.AsNoTracking()
            .FirstOrDefaultAsync(entity => entity.LevelNumber == levelNumber, cancellationToken);
        return level?.Id;
    }
}
