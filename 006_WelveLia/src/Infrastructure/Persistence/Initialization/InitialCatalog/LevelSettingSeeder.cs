/*
 * Seeds the level settings table once. If no LevelSetting row exists at all, it builds one row per
 * level number from 0 through MaxLevels, each with an empty name, adds them and saves. If any row
 * already exists, nothing is added and only log messages are written. The constructor sets
 * Priority to 50, lower than the node template seeder's 150.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;

namespace WelveLia.Infrastructure.Persistence.Initialization.InitialCatalog;

public class LevelSettingSeeder : CustomSeeder, ICustomSeeder
{
    /// <summary>
    /// This is the highest level number, not the row count: Range(0, MaxLevels + 1) yields 0, 1, 2,
    /// 3, 4, so five rows are created.
    /// </summary>
    private const int MaxLevels = 4; 
    public LevelSettingSeeder(ILogger<LevelSettingSeeder> logger, PSDatabaseContext dbContext, IServiceProvider serviceProvider, ISystemStaticRulesService staticRulesService, IStringLocalizer<SharedResource> localizerShared) : base(logger, dbContext, serviceProvider, staticRulesService, localizerShared)
    {
        Priority = 50;
    }

    public override async Task InitializeAsync(PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        // The check is all-or-nothing, so a single existing row skips seeding entirely and missing
        // level numbers are never filled in. AsNoTracking fits because only existence is read.
        var levelSettingExists = await dbContext.LevelSettings.AsNoTracking().AnyAsync(cancellationToken);
        
        var levelSettingsToAdd = new List<LevelSetting>();

        if (!levelSettingExists)
        {
            levelSettingsToAdd.AddRange(
                Enumerable.Range(0, MaxLevels + 1) 
                    .Select(i => new LevelSetting
                    {
                        LevelNumber = i,
                        Name = string.Empty 
                    })
            );

            Logger.LogInformation("LevelSettingSeeder: InitializeAsync: Добавлены LevelSettings");
        }
        else
        {
            Logger.LogInformation("LevelSettingSeeder: InitializeAsync: LevelSettings уже существуют, пропуск добавления.");
        }

        // The list is non-empty only when the table was empty, so SaveChangesAsync runs at most
        // once, and only on a fresh table.
        if (levelSettingsToAdd.Count > 0)
        {
            dbContext.LevelSettings.AddRange(levelSettingsToAdd);
            await dbContext.SaveChangesAsync(cancellationToken);
            Logger.LogInformation("LevelSettingSeeder: InitializeAsync: Данные успешно сохранены в БД.");
        }
        else
        {
            Logger.LogInformation("LevelSettingSeeder: InitializeAsync: Нет новых данных для добавления.");
        }
    }
}
