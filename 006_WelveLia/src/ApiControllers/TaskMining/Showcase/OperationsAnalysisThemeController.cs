/*
 * Serves the process theme list at GET api/v0/oa/themes, behind authorization, the Pro licence
 * attribute and the module view permission. It passes an optional department filter to
 * ProcessThemeReadService and returns its result with 200.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.TaskMining.Read;
using WelveLia.TaskMining.Read.Dtos;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

/// <summary>
/// API процессных тем витрины: чтение списка.
/// </summary>
[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Operations Analysis Themes API")]
[Route("api/v0/oa/themes")]
public class OperationsAnalysisThemeController : ControllerBase
{
	private readonly ProcessThemeReadService _themeReadService;

	public OperationsAnalysisThemeController(
		ProcessThemeReadService themeReadService)
	{
		_themeReadService = themeReadService;
	}

	[HttpGet]
	[ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
	public async Task<IActionResult> GetList([FromQuery] string? department, CancellationToken cancellationToken = default)
	{
		// The department value, null included, reaches the service unchanged, and any filtering by
		// it happens there.
		var result = await _themeReadService.GetListAsync(department, cancellationToken);
		return Ok(result);
	}
}
