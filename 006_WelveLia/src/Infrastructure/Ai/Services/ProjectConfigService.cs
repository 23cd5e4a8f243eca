/*
 * Reads and changes the project's level and notation setup. GetConfigAsync queries the database
 * context directly, while the two write methods first await the authorizer for the
 * ProjectConfiguration action and only then call the level or notation service. HasLevelsAsync
 * asks the level service for a count.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Services;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

namespace WelveLia.Infrastructure.Ai.Services;

public sealed class ProjectConfigService : IProjectConfigService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly ILevelService _levelService;
    private readonly INotationService _notationService;
    private readonly IAiActionAuthorizer _authorizer;

    public ProjectConfigService(
        PSDatabaseContext dbContext,
        ILevelService levelService,
        INotationService notationService,
        IAiActionAuthorizer authorizer)
    {
        _dbContext = dbContext;
        _levelService = levelService;
        _notationService = notationService;
        _authorizer = authorizer;
    }

    public async Task<ProjectConfigData> GetConfigAsync(
        CancellationToken cancellationToken = default)
    {
        // Levels are ordered by LevelNumber, and only the id, number and name are read.
        var levels = await _dbContext.LevelSettings
            .OrderBy(level => level.LevelNumber)
            .Select(level => new ProjectLevelInfo
            {
                Id = level.Id,
                Number = level.LevelNumber,
                Name = level.Name
            })
            .ToListAsync(cancellationToken);

        // Inactive notations are left out. Each notation's enabled levels are reduced to their
        // numbers in ascending order, so enabled levels numbered 3 and 1 give [1, 3].
        var notations = await _dbContext.Notations
            .Where(notation => notation.IsActive)
            .Select(notation => new ProjectNotationInfo
            {
                Id = notation.Id,
                Name = notation.Name,
                EnabledLevelNumbers = notation.LevelSettings
                    .OrderBy(level => level.LevelNumber)
                    .Select(level => level.LevelNumber)
                    .ToList()
            })
            .ToListAsync(cancellationToken);

        return new ProjectConfigData
        {
            Levels = levels,
            Notations = notations
        };
    }

    public async Task<int> CreateLevelAsync(
        string name,
        IReadOnlyCollection<int> notationIds,
        CancellationToken cancellationToken = default)
    {
        // The authorization check is awaited before the DTO is built or the level service is
        // called.
        await _authorizer.EnsureAllowedAsync(AiProtectedAction.ProjectConfiguration, cancellationToken);
        var dto = new LevelCrudDto(notationIds, name);
        int id = await _levelService.Create(dto, cancellationToken);
        return id;
    }

    /// <summary>
    /// This takes level ids, while GetConfigAsync reports enabled levels by number, so callers map
    /// numbers to ids through ProjectLevelInfo.Id.
    /// </summary>
    public async Task UpdateNotationLevelsAsync(
        int notationId,
        int[] levelIds,
        CancellationToken cancellationToken = default)
    {
        await _authorizer.EnsureAllowedAsync(AiProtectedAction.ProjectConfiguration, cancellationToken);
        await _notationService.UpdateNotationEnabledLevels(notationId, levelIds, cancellationToken);
    }

    public async Task<bool> HasLevelsAsync(CancellationToken cancellationToken = default)
    {
        // There is no authorization step here. Any positive count gives true, and zero gives
        // false.
        int count = await _levelService.GetCount(cancellationToken);
        return count > 0;
    }
}
