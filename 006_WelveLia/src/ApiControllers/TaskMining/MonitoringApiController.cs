/*
 * Serves task-mining monitoring over HTTP: a health flag, the list of active alerts and alert
 * status updates, each delegated to ITaskMiningMonitoringService. Only active alerts are mapped,
 * to MonitoringAlertViewModel through Mapster's IMapper. The other two actions return the service
 * result unchanged.
 */
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Route("api/v0/task-recorder-monitoring")]
[Authorize]
[ProLicensedResource]
[Tags("Task Mining Monitoring API")]
public class MonitoringApiController(ITaskMiningMonitoringService taskMiningMonitoringService,
    IMapper mapper) : ControllerBase
{
    [HttpGet("health")]
    public async Task<IActionResult> GetHealthCheck()
    {
        // The boolean itself is the body of a 200, so a true result, meaning alerts are active,
        // still comes back with status OK.
        var isSmthBad = await taskMiningMonitoringService.IsThereActiveAlerts();

        return Ok(isSmthBad);
    }

    [HttpGet("active-alerts")]
    public async Task<IActionResult> GetActiveAlerts(CancellationToken cToken)
    {
        var alerts = await taskMiningMonitoringService.GetActiveAlerts(cToken);

        return Ok(mapper.Map<List<MonitoringAlertViewModel>>(alerts));
    }

    [HttpPut("alert/{alertId:guid}")]
    public async Task<IActionResult> UpdateAlertStatus(Guid alertId, [FromBody] WelveLia.Application.DTOs.TaskRecorder.AlertStatusUpdateDto dto, CancellationToken cToken)
    {
        var result = await taskMiningMonitoringService.UpdateAlertStatus(alertId, dto, cToken);

        return Ok(result);
    }
}
