/*
 * Exposes HTTP endpoints for levels under api/v0/level, and each one hands its work to the
 * injected level service. The two read actions need the base licence. Create, update and delete
 * need the Pro licence, and after the service call returns they ask the SignalR service to update
 * the map configuration. Every action except the count also checks the same edit permission key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using System.Web;

namespace WelveLia.ApiControllers;

[Authorize]
[Route("api/v0/level")]
[ApiController]
[Tags("Level API")]
public class LevelApiController(
    PSDatabaseContext db,
    SignalRService signalRService,
    ILevelService levelService) : ControllerBase
{
    private readonly PSDatabaseContext _db = db;
    /// <summary>
    /// Used only by the three write actions and never by the reads.
    /// </summary>
    private readonly SignalRService _signalRService = signalRService;
    private readonly ILevelService _levelService = levelService;

    /// <summary>
    /// Returns usages of level with id.
    /// </summary>
    [HttpGet("{id}/usage")]
    [BaseLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    public async Task<IReadOnlyCollection<LevelUsageDto>> GetUsages([FromRoute] int id, CancellationToken cancellationToken)
    {
        var result = await _levelService.GetUsages(id, cancellationToken);
        return result;
    }

    /// <summary>
    /// Creates a new level.
    /// </summary>
    [HttpPost]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    public async Task<int> Create([FromBody] LevelCrudDto dto, CancellationToken cancellationToken)
    {
        // The int the service returns becomes the response body as is, so callers get whatever the
        // service reports for the new level.
        var result = await _levelService.Create(dto, cancellationToken);
        // Runs only after Create has completed without throwing, so a rejected or failed create
        // sends no map configuration update. Update and Delete follow the same order.
        await _signalRService.UpdateMapConfiguration(cancellationToken);
        return result;
    }

    /// <summary>
    /// Updates a level.
    /// </summary>
    [HttpPut("{id}")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    public async Task<IActionResult> Update([FromRoute] int id, [FromBody] LevelCrudDto dto, CancellationToken cancellationToken)
    {
        await _levelService.Update(id, dto, cancellationToken);
        await _signalRService.UpdateMapConfiguration(cancellationToken);
        // Returns 204 with no body, so a caller that needs the stored state must read the level
        // again.
        return NoContent();
    }

    /// <summary>
    /// Deletes a level.
    /// </summary>
    [HttpDelete("{id}")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleProcessToolsSubModulesPropertyTemplatesPrefixModuleActionsEditKey")]
    public async Task<IActionResult> Delete([FromRoute] int id, CancellationToken cancellationToken)
    {
        await _levelService.Delete(id, cancellationToken);
        await _signalRService.UpdateMapConfiguration(cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Returns the number of levels.
    /// </summary>
    [BaseLicensedResource]
    [HttpGet("levels")]
    public async Task<int> GetLevelSettings(CancellationToken cancellationToken)
    {
        // This action has no permission attribute, so any authenticated user with the base licence
        // can read the count.
        var count = await _levelService.GetCount(cancellationToken);
        return count;
    }
}
