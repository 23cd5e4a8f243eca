/*
 * Returns the monitor list from MonitorsShowcaseService through a single GET. Access needs
 * authentication, the pro licence and a view permission key, while the other operations-analysis
 * controllers use edit keys.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.BusinessLayers.TaskRecoreder;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;

namespace WelveLia.ApiControllers.TaskMining.Showcase;

[ApiController]
[Authorize]
[ProLicensedResource]
[Tags("Operations Analysis Monitors API")]
[Route("api/v0/oa/monitors")]
public class OperationsAnalysisMonitorController(MonitorsShowcaseService monitorsShowcaseService) : ControllerBase
{
    [HttpGet]
    [ActionAccessByPermission("ModuleTaskMiningPrefixModuleActionsViewKey")]
    public async Task<IActionResult> GetList(CancellationToken cancellationToken)
    {
        // No filter or user scope is passed, so the result depends only on the service.
        var monitors = await monitorsShowcaseService.GetMonitorsAsync(cancellationToken);
        return Ok(monitors);
    }
}
