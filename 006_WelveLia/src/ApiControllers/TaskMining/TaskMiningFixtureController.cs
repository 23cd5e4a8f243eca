/*
 * Seeds task-mining fixture data on request from a configured bundle directory through
 * FixtureSeedService. TaskMiningFixtureSettings.Enabled gates the endpoint: when it is false the
 * action returns 404, and otherwise it runs the seed and returns the FixtureSeedResult. Unlike
 * most controllers in this document, it has no licence attribute, only Authorize.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using WelveLia.TaskMining.Fixtures;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Route("api/v0/task-mining-fixtures/[action]")]
[Authorize]
[Tags("Task Mining Fixtures API")]
public class TaskMiningFixtureController : ControllerBase
{
    readonly FixtureSeedService _fixtureSeedService;
    private readonly TaskMiningFixtureSettings _settings;

    public TaskMiningFixtureController(FixtureSeedService fixtureSeedService, IOptions<TaskMiningFixtureSettings> settings)
    {
        _fixtureSeedService = fixtureSeedService;
        // settings.Value is read once in the constructor. Enabled and BundleDirectory are
        // therefore the values current when this controller instance was created.
        _settings = settings.Value;
    }

    [HttpPost]
    [ActionName("seed")]
    [ProducesResponseType(typeof(FixtureSeedResult), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Seed(CancellationToken cancellationToken)
    {
        if (!_settings.Enabled)
        {
            return NotFound();
        }

        var result = await _fixtureSeedService.SeedAsync(_settings.BundleDirectory, cancellationToken);
        return Ok(result);
    }
}
