/*
 * After-save trigger that copies token lifetime values from a saved Setting into
 * TokenLifetimeService. Each save deserializes the entity's JSON Value, but only a setting whose
 * Key equals 11 updates the service.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EntityFrameworkCore.Triggered;
using WelveLia.Domain.Core.Settings.Entity;
using WelveLia.SerializationTypes;
using WelveLia.Services.Core.Audit;
using Setting = WelveLia.Domain.Core.Settings.Entity.Setting;

namespace WelveLia.Triggers.Settings;

public class SettingsUpdatedTrigger : IAfterSaveTrigger<Setting>
{
    private readonly TokenLifetimeService _tokenLifetimeService;

    public SettingsUpdatedTrigger(TokenLifetimeService tokenLifetimeService)
    {
        _tokenLifetimeService = tokenLifetimeService;
    }

    public Task AfterSave(ITriggerContext<Setting> context, CancellationToken cancellationToken)
    {
        var settings = JsonSerializer.Deserialize<SerializationTypes.Settings>(context.Entity.Value);
        if (context.Entity.Key == 11)
        {
            // Each value is applied only when it parses, so a non-numeric InactivityTime keeps the
            // previous value while the other two are still tried.
            if (int.TryParse(settings.Setting["InactivityTime"].Value, out var inactivityTime))
                _tokenLifetimeService.InactivityTime = inactivityTime;
            if (int.TryParse(settings.Setting["TokenLifeTime"].Value, out var tokenLifeTime))
                _tokenLifetimeService.TokenLifeTime = tokenLifeTime;
            if (bool.TryParse(settings.Setting["EnabledRefreshToken"].Value, out var enabledRefreshToken))
                _tokenLifetimeService.EnabledRefreshToken = enabledRefreshToken ? 1 : 0;
        }

        return Task.CompletedTask;
    }
}
