/*
 * Creates or overwrites a user's single UI settings row from a save request, matched by user ID.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Requests;
using WelveLia.Services.Interfaces.Telemetry;
namespace WelveLia.Services.Telemetry;
internal sealed class UserUiSettingsService : IUserUiSettingsService, IScopedService
{
    private readonly TelemetryDbContext _dbContext;
    public UserUiSettingsService(TelemetryDbContext databaseContext)
    {
        _dbContext = databaseContext;
    }
    public async Task SaveSettings(string userId, SaveUiSettingsRequest request, CancellationToken cancellationToken)
    {
        // SingleOrDefaultAsync throws if more than one row has this user ID; if none exists, a new
        // row is created.
        UserUiSettings? settings = await _dbContext.UserUiSettings
            .SingleOrDefaultAsync(s => s.UserId == userId, cancellationToken);
        if (settings is null)
        {
            settings = new UserUiSettings { UserId = userId };
            // The new entity is tracked, so the values assigned below are inserted with it on
            // save.
            await _dbContext.UserUiSettings.AddAsync(settings, cancellationToken);
        }
        // Every field is overwritten from the request, so no earlier value survives a save.
        settings.Theme = request.Theme;
        settings.Language = request.Language;
        settings.ShowGrid = request.ShowGrid;
        settings.SnapToGrid = request.SnapToGrid;
        settings.Smartlines = request.Smartlines;
        settings.ShowProperties = request.ShowProperties;
        settings.AutoSizeElements = request.AutoSizeElements;
        settings.CanvasZoomOnMouseLeft = request.CanvasZoomOnMouseLeft;
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
