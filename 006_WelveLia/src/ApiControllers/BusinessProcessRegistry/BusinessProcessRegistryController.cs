/*
 * Exposes HTTP endpoints for a business process registry, guarded by authorization, blocked-token
 * and licence attributes. The items and columns endpoints build a UserDto from the request's
 * claims principal and pass the work to the registry service. The items endpoint first rejects a
 * missing space or a level below 1. The spaces endpoint queries the database context directly: it
 * loads the user's favourite maps, takes the level-1 nodes of one of two hierarchy tables, keeps
 * only the maps the access evaluation service reports as readable, and sorts favourites first.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.ApiControllers.ProcessModeling.Home;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.BusinessProcessRegistry;
using WelveLia.Services.BusinessProcessRegistry.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Shared.ViewModels.ProcessModeling;
using WelveLia.UserAuth;
using WelveLia.ViewModels;

namespace WelveLia.ApiControllers.BusinessProcessRegistry;

[ApiController]
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
[Tags("Business Process Registry")]
[Route("api/v0/business-process-registry")]
public class BusinessProcessRegistryController : ControllerBase
{
    private readonly IBusinessProcessRegistryService _registryService;
    private readonly PSDatabaseContext _dbContext;
    /// <summary>
    /// The logger's category type is HomeController, so entries written here appear under that
    /// category rather than this controller's.
    /// </summary>
    private readonly ILogger<HomeController> _logger;
    private readonly IAccessEvaluationService _accessEvaluationService;

    public BusinessProcessRegistryController(
        IBusinessProcessRegistryService registryService,
        PSDatabaseContext dbContext,
        ILogger<HomeController> logger,
        IAccessEvaluationService accessEvaluationService)
    {
        _registryService = registryService;
        _dbContext = dbContext;
        _logger = logger;
        _accessEvaluationService = accessEvaluationService;
    }

    [HttpPost("items")]
    [ProducesResponseType(typeof(BpViewModel), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetItems([FromBody] BusinessProcessRegistryRequest request, CancellationToken ct = default)
    {
        // An empty Guid means no space was sent; the request returns 400 without reaching the
        // registry service.
        if (request.SpaceId == Guid.Empty)
            return BadRequest("SpaceId is required");

        // Levels start at 1, so 0 or any negative value is answered with 400.
        if (request.Level < 1)
            return BadRequest("Level must be at least 1");

        // The user is rebuilt from the current request's claims principal in each endpoint, not
        // cached on the controller.
        var user = new UserDto(User);
        var result = await _registryService.GetRegistryAsync(request, user, ct);
        return Ok(result);
    }

    [HttpGet("columns")]
    [ProducesResponseType(typeof(List<WelveLia.ViewModels.BpPropViewModel>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetAvailableColumns(CancellationToken ct = default)
    {
        var user = new UserDto(User);
        var result = await _registryService.GetAvailableColumnsAsync(user, ct);
        return Ok(result);
    }

    [HttpGet("spaces")]
    [ProducesResponseType(typeof(List<WelveLia.Shared.ViewModels.ProcessModeling.BusinessRegistrySpacesViewModel>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetSpacesByTreeType([FromQuery] TreeType treeType,
        CancellationToken cancellationToken)
    {
        var user = new UserDto(User);
        return Ok(await GetSpacesByTreeTypeInternal(
            user,
            treeType,
            cancellationToken
        ));
    }

    private async Task<List<WelveLia.Shared.ViewModels.ProcessModeling.BusinessRegistrySpacesViewModel>> GetSpacesByTreeTypeInternal(
        UserDto user,
        TreeType treeType,
        CancellationToken cancellationToken
    )
    {
        // Favourite map ids are collected into a hash set, skipping soft-deleted maps, so the
        // ordering step below can test membership cheaply. The user id is compared in its string
        // form.
        var favoriteMapIds = await _dbContext.UserFavoriteMaps
            .Where(f => f.UserId == user.Id.ToString() && f.Map.DeletedOn == null)
            .Select(f => f.MapId)
            .ToHashSetAsync(cancellationToken);

        // Any tree type other than AnalyticTree falls through to the product hierarchy. Only
        // level-1 nodes of maps with no DeletedOn count as spaces, and a null title becomes an
        // empty string. Both branches project the same anonymous shape, so the conditional has a
        // single type.
        var spaces = treeType == TreeType.AnalyticTree
            ? await _dbContext.AnalyticHierarchies
                .AsNoTracking()
                .Where(x => x.Level == 1 && x.Map.DeletedOn == null)
                .Select(m => new
                {
                    m.MapId,
                    Title = m.Title ?? string.Empty,
                    m.CreatedOn
                })
                .ToListAsync(cancellationToken)
            : await _dbContext.ProductHierarchies
                .AsNoTracking()
                .Where(x => x.Level == 1 && x.Map.DeletedOn == null)
                .Select(m => new
                {
                    m.MapId,
                    Title = m.Title ?? string.Empty,
                    m.CreatedOn
                })
                .ToListAsync(cancellationToken);

        // Returning early here skips the access evaluation call when there is nothing to filter.
        if (spaces.Count == 0)
        {
            _logger.LogInformation("No spaces found for user {UserId}", user.Id);
            return new List<WelveLia.Shared.ViewModels.ProcessModeling.BusinessRegistrySpacesViewModel>();
        }

        // Map ids go in as strings, and the result is matched against each space's Guid MapId with
        // Contains below.
        var canReadSpacesPairs = await _accessEvaluationService
            .FilterReadableResources<Guid>(
                user,
                AccessRuleResourceType.Map,
                spaces.Select(s => s.MapId.ToString()).ToList(),
                true,
                cancellationToken);

        // Descending on a bool puts favourites (true) first, and ties are then ordered oldest
        // first. For example, a favourite created last year still comes before a non-favourite
        // created earlier.
        return spaces
            .Where(s => canReadSpacesPairs.Contains(s.MapId))
            .OrderByDescending(s => favoriteMapIds.Contains(s.MapId))
            .ThenBy(s => s.CreatedOn)
            .Select(s => new WelveLia.Shared.ViewModels.ProcessModeling.BusinessRegistrySpacesViewModel
            {
                Id = s.MapId,
                Name = s.Title
            })
            .ToList();
    }
}
