/*
 * Validates a request to import maps from JSON into an existing map and passes it to the map
 * import service as a serialized stream. Import first runs EnsureValidDtoAndHasAccess, which
 * rejects an empty map list, connectors whose point indexes are outside the helper's allowed sets,
 * a map and branch pair with no stored projection, and a user without Editor access. Import then
 * clears the dashed-border flag on every node style, serializes the maps into a PSImportModel and
 * builds a command with child-map import switched on. It returns the ActionId from the import
 * service's result.
 */
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.PmmCore;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map.Import;
using WelveLia.Shared;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Helpers;
using WelveLia.ViewModels.Map.Import;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.ProcessModeling.Enums;
using System.Net;
using System.Text.Json;

namespace WelveLia.Services.ImportMapFromJson;

public class ImportMapFromJsonService : IImportMapFromJsonService
{
    private PSDatabaseContext _dbContext;
    private IMapImportService _mapImportService;
    private IStringLocalizer<SharedResource> _localizer;
    private IAccessEvaluationService _accessEvaluationService;

    public ImportMapFromJsonService(
        PSDatabaseContext dbContext,
        IMapImportService mapImportService,
        IStringLocalizer<SharedResource> localizer,
        IAccessEvaluationService accessEvaluationService)
    {
        _dbContext = dbContext;
        _mapImportService = mapImportService;
        _localizer = localizer;
        _accessEvaluationService = accessEvaluationService;
    }

    public async Task<Guid> Import(ImportMapFromJsonDto dto, UserDto user, CancellationToken cancellationToken = default)
    {
        // Validation runs before any change to dto, so a rejected request leaves the caller's node
        // styles untouched.
        await EnsureValidDtoAndHasAccess(dto, user, cancellationToken);

        var styles = dto.Maps
            .SelectMany(p => p.Nodes)
            .Select(p => p.Style)
            .ToArray();

        // This changes the style objects inside the caller's dto, and it runs before serialization
        // so the written JSON carries false for every node.
        foreach (var style in styles)
            style.BorderDashed = false;

        // The stream is disposed when Import returns, so the import service must finish reading it
        // within the awaited call below.
        await using var importData = new MemoryStream();
        await JsonSerializer.SerializeAsync(importData, new PSImportModel { Maps = dto.Maps }, cancellationToken: cancellationToken);

        // Importer is an empty ShortUserDto, and the acting user reaches the service through the
        // separate user argument. TimeStamp is the current UTC time in ticks.
        var mapImportCommand = new MapImportCommand
        {
            MapId = dto.MapId,
            Importer = new ShortUserDto(),
            BranchId = dto.BranchId,
            ActionId = Guid.NewGuid(),
            ImportData = importData,
            Format = PsFileFormat.json,
            TimeStamp = DateTime.UtcNow.Ticks
        };

        var mapImportOptions = new MapImportOptions
        {
            ImportChildMap = true
        };

        var result = await _mapImportService.Import(user, mapImportCommand, mapImportOptions, cancellationToken);
        return result.ActionId;
    }

    private async Task EnsureValidDtoAndHasAccess(
        ImportMapFromJsonDto dto,
        UserDto user,
        CancellationToken cancellationToken)
    {
        if (dto.Maps.Count == 0)
            throw new CustomException(_localizer["MapsIsRequired"], null, HttpStatusCode.InternalServerError);

        // Maps with null Connectors are skipped. One connector with either index outside its
        // allowed set fails the whole request.
        var anyInvalidConnector = dto.Maps
            .Where(map => map.Connectors != null)
            .SelectMany(connector => connector.Connectors ?? [])
            .Any(connector =>
                !ConnectionPointHelper.RedefiningSourceConnectorIndex.Contains(connector.SourcePointIndex) ||
                !ConnectionPointHelper.RedefiningTargetConnectorIndex.Contains(connector.TargetPointIndex));
        if (anyInvalidConnector)
            throw new CustomException(_localizer["InvalidConnectors"], null, HttpStatusCode.InternalServerError);

        // The target must match on both MapId and BranchId. The query is read-only, so nothing is
        // tracked in the context.
        var anyMap = await _dbContext.MapProjections.AsNoTracking().Where(m => m.MapId == dto.MapId).Where(m => m.BranchId == dto.BranchId).AnyAsync(cancellationToken);
        if (!anyMap)
            throw new NotFoundException(_localizer["ParentNodeNotFound"]);

        // Access is evaluated on the map id as a string and requires the Editor role.
        var hasAccess = await _accessEvaluationService.IsResourceAccessible(user, AccessRuleResourceType.Map, AccessRole.Editor, dto.MapId.ToString(), cancellationToken);
        if (!hasAccess)
            throw new CustomException(_localizer["AccessDenied"], null, HttpStatusCode.InternalServerError);
    }
}
