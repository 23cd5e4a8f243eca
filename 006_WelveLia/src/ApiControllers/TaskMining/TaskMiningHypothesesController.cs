/*
 * Binds the shared hypotheses controller to TaskMiningHypothesis entities keyed by Guid. All
 * actions come from BaseHypothesesController; this class adds only its route, its authorization
 * and licence attributes and the injected service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Hypothesis;

namespace WelveLia.ApiControllers.TaskMining;

[ApiController]
[Route("api/v0/task-mining-hypotheses/[action]")]
[Authorize]
[ProLicensedResource]
[Tags("Task Mining Hypotheses API")]
public class TaskMiningHypothesesController: BaseHypothesesController<
    TaskMiningHypothesis, 
    Guid>
{
    public TaskMiningHypothesesController(
        IBaseHypothesisService<TaskMiningHypothesis, Guid> hypothesisService) 
        : base(hypothesisService)
    {
    }
}
