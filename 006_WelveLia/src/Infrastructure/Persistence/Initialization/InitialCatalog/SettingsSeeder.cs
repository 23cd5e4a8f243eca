/*
 * A startup seeder that patches two stored settings rows, keys 7 and 8, in place. For each row
 * found, it deserializes the JSON value, sets IsOptional to the string "true" on named entries and
 * saves the re-serialized result. A missing row is skipped. Each row has its own try/catch and
 * save, so a failure in one is only logged and the other is still processed.
 */
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

using System.Text.Json;

namespace WelveLia.Infrastructure.Persistence.Initialization.InitialCatalog;
public class SettingsSeeder : CustomSeeder, ICustomSeeder
{
    public SettingsSeeder(
       ILogger<SettingsSeeder> logger,
       PSDatabaseContext dbContext,
       IServiceProvider serviceProvider,
       ISystemStaticRulesService staticRulesService,
       IStringLocalizer<SharedResource> localizerShared)
    : base(logger, dbContext, serviceProvider, staticRulesService, localizerShared)
    {
        // An ordering value read by the seeding infrastructure, relative to other seeders.
        Priority = 200;
    }
    public override async Task InitializeAsync(PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        Logger.LogInformation("SettingsSeeder: InitializeAsync: Инициализация началась");
        // Works on the context passed in rather than the one given to the constructor.
        Db = dbContext;
        var settingField = await Db.Settings.FirstOrDefaultAsync(x => x.Key == 7, cancellationToken);
        if (settingField is not null)
        {
            try
            {
                // A null deserialization result, or a missing entry such as "Fields", throws here.
                // The catch below then leaves the stored row unchanged.
                var lstSettingField = JsonSerializer.Deserialize<WelveLia.SerializationTypes.Settings>(settingField.Value);
                lstSettingField.Setting["Fields"].IsOptional = "true";
                settingField.Value = JsonSerializer.Serialize(lstSettingField);
                Db.Settings.Update(settingField);
                // Saved straight away, so this row's change persists even if the agreement step
                // fails later.
                await Db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, " SettingsSeeder: InitializeAsync: Ошибка инициализации setting {error}", ex.Message);
            }
        }

        // The same pattern applies to the agreement settings, where all three named entries must
        // exist or none are changed.
        var agreementSettings = await Db.Settings.FirstOrDefaultAsync(x => x.Key == 8, cancellationToken);
        if (agreementSettings is not null)
        {
            try
            {
                var lstAgreementSettings = JsonSerializer.Deserialize<WelveLia.SerializationTypes.Settings>(agreementSettings.Value);
                // The value is the string "true", not a boolean. Rerunning writes the same values,
                // so repeated startups leave the row as it is.
                lstAgreementSettings.Setting["AgreementRoles"].IsOptional = "true";
                lstAgreementSettings.Setting["AgreementUsers"].IsOptional = "true";
                lstAgreementSettings.Setting["AgreementCustomUsers"].IsOptional = "true";
                agreementSettings.Value = JsonSerializer.Serialize(lstAgreementSettings);
                Db.Settings.Update(agreementSettings);
                await Db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "SettingsSeeder: InitializeAsync: Ошибка инициализации agreementSettings {error}", ex.Message);
            }
        }

        // Logged even when a step failed or neither row existed.
        Logger.LogInformation("SettingsSeeder: InitializeAsync: Данные успешно сохранены в БД.");
    }
}
