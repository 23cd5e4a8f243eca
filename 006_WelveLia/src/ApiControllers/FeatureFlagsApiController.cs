/*
 * Lets an authenticated caller check whether a named feature flag is on, returning the flag
 * service's boolean in a 200 response.
 */
using WelveLia.AI.Services.FeatureFlags;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace WelveLia.ApiControllers;

[Authorize]
[Route("api/v0/feature-flags")]
[Tags("Feature Flags API")]
[ApiController]
public class FeatureFlagsApiController : ControllerBase
{
    /// <summary>
    /// Supplies the flag state.
    /// </summary>
    private IFeatureFlagService _featureFlagService;

    public FeatureFlagsApiController(IFeatureFlagService featureFlagService)
    {
        _featureFlagService = featureFlagService;
    }
    
    /// <summary>Проверить включение feature флага</summary>
    [HttpGet("{flag}/check")]
    public async Task<IActionResult> Check(string flag, CancellationToken cancellationToken)
    {
        bool result = await _featureFlagService.IsEnabledAsync(flag);
        return Ok(result);
    }
}
