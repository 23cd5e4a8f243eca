/*
 * Saves a user's UI settings from a request, keyed by the user id string.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Models.Requests;

namespace WelveLia.Services.Interfaces.Telemetry;

public interface IUserUiSettingsService : IScopedService
{
    Task SaveSettings(string userId, SaveUiSettingsRequest request, CancellationToken cancellationToken);
}
