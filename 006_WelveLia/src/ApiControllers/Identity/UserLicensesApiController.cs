/*
 * Exposes the HTTP endpoints for license administration: uploading license files, reporting usage
 * for the main, task mining and process mining license pools, allocating and collecting per-user
 * licenses, and reading activation and upload history. Each action hands the real work to the
 * injected license services or the database context, and records success or failure as a security
 * audit entry. Write actions capture state before they call the service (license availability,
 * existing user-license relationships, unblocked tokens), so the audit entries can describe what
 * changed afterwards. Allocation and collection then send a license-change notification through
 * SignalR.
 */
using WelveLia.Common.Extensions;
using Mapster;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using QLicenseCore;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.ApiControllers.Identity;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.DTOs.Core.Licenses;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.SerializationTypes;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Extensions;
using WelveLia.UserAuth;
using WelveLia.ViewModels;
using WelveLia.ViewModels.License;
using WelveLia.ViewModels.TaskRecorder;
using WelveLia.ViewModels.User;
using WelveLia.AI.Services.BusinessProcesses;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.ApiControllers.Identity;

/// <summary>
/// These attributes apply to every action below. The two actions marked AllowAnonymous override
/// Authorize but still carry the other filters. The [action] token is replaced by each ActionName,
/// so UploadUserLicense is served at api/v0/licenses/license-upload.
/// </summary>
[Authorize]
[ApiController]
[Route("api/v0/licenses/[action]")]
[Tags("User Licenses API")]
[CheckBlockedTokens]
[BaseLicensedResource]
public class UserLicensesApiController : ControllerBase
{
    /// <summary>
    /// The context is used directly to read the license config row, user-license relationships and
    /// user tokens, outside the license services.
    /// </summary>
    private PSDatabaseContext dbContext;
    private IUsersService usersService;
    private ILicensesService licensesService;
    private readonly ISecurityAuditService securityAuditService;
    private readonly IStringLocalizer<SharedResource> localizer;
    private readonly ICurrentUser currentUser;
    private readonly SignalRService signalRService;
    private readonly IDateTimeProvider timeProvider;
    private readonly ILicenseTelemetryRecorder licenseTelemetryRecorder;
    /// <summary>
    /// Takes a snapshot of license availability before an upload, which LogChangesAsync later
    /// compares against the state after the upload.
    /// </summary>
    private readonly IBusinessProcessLicenseAvailability licenseAvailability;
    private readonly IPMLicensesService pmLicensesService;
    private readonly ITMLicensesService tmLicensesService;
    private readonly ITaskRecorderService _taskRecorderService;

    /// <summary>
    /// The process mining and task mining services default to null when none is supplied. The
    /// usage, details and availability endpoints below call them.
    /// </summary>
    public UserLicensesApiController(
            PSDatabaseContext db,
            IUsersService usersService,
            ILicensesService licensesService,
            ISecurityAuditService securityAuditService,
            IStringLocalizer<SharedResource> localizer,
            ICurrentUser currentUser,
            SignalRService signalRService,
            IDateTimeProvider timeProvider,
            ILicenseTelemetryRecorder licenseTelemetryRecorder,
            IBusinessProcessLicenseAvailability licenseAvailability,
            IPMLicensesService? pmLicensesService = null,
            ITMLicensesService? tmLicensesService = null)
    {
        dbContext = db;
        this.usersService = usersService;
        this.licensesService = licensesService;
        this.securityAuditService = securityAuditService;
        this.localizer = localizer;
        this.currentUser = currentUser;
        this.signalRService = signalRService;
        this.timeProvider = timeProvider;
        this.licenseTelemetryRecorder = licenseTelemetryRecorder;
        this.licenseAvailability = licenseAvailability;
        this.pmLicensesService = pmLicensesService;
        this.tmLicensesService = tmLicensesService;
    }

    /// <summary>
    /// Set user license based on excel file
    /// </summary>
    [Authorize]
    [ProLicensedResource]
    [HttpPost]
    [ActionName("license-upload")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey")]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> UploadUserLicense(CancellationToken cancellationToken)
    {
        // Only the first uploaded form file is read, and any further files are ignored.
        var file = Request.Form.Files.FirstOrDefault();

        if (file is null)
        {
            // The failure is written to the audit trail before returning, so a missing-file
            // attempt is still recorded.
            await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.LicenceUploaded,
                ActionResult = AuditOperationResult.Failed,
                Resource = "License upload",
                Message = "File not found"
            }, cancellationToken);
            // JsonResult carries no status code here, so the status is set on the response itself;
            // without this line the error body would go out as 200.
            Response.StatusCode = 400;
            return new JsonResult(new { error = localizer["LicenseFileIsNotFound"].ToString() });
        }
        
        // The snapshot has to be taken before UploadLicenseAsync runs, because the upload changes
        // availability and LogChangesAsync needs the earlier state to compute the difference.
        var before = await licenseAvailability.CaptureAsync(cancellationToken);

        var result = await licensesService.UploadLicenseAsync(file, cancellationToken);

        // A failed upload returns 400 with the service's error message and a one-line description
        // giving how many licenses were not loaded.
        if (result.IsUploadSuccessful is false)
        {
            await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.LicenceUploaded,
                ActionResult = AuditOperationResult.Failed,
                Resource = "License upload",
                Message = result.ErrorMessage
            }, cancellationToken);

            Response.StatusCode = 400;
            // The localized format string is filled with the unloaded count, so an unloaded count
            // of 2 yields that resource's text with 2 in place of {0}.
            var errors = new List<string>();
            errors.Add(
                string.Format(
                    localizer["UploadedLicensesCount - {0}"].ToString(),
                    result.UnloadedLicensesCount
                )
            );
            return new JsonResult(
                new { error = result.ErrorMessage, description = errors }
            );
        }

        // ResourceId is IFormFile.Name, the form field name, not the uploaded file name. The
        // payload records the count of each license kind that was loaded.
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
        {
            Action = SecurityLoggableAction.LicenceUploaded,
            ActionResult = AuditOperationResult.Success,
            Resource = "License upload",
            ResourceId = file.Name,
            Payload = new
            {
                ProLicensesAmount = result.ProLicensesCount,
                result.DarkMonitorCount,
                result.LightMonitorCount,
                ProseccMiningCount = result.ProcessMiningCount,
                result.ProcessMiningLicenses
            }
        }, cancellationToken);
        
        // Availability changes are logged only when the file contained process mining licenses;
        // otherwise the earlier snapshot is discarded.
        if (result.ProcessMiningLicenses.Count > 0)
            await licenseAvailability.LogChangesAsync(before, currentUser.GetUserId(), cancellationToken);

        // Each count adds a line only when it is positive. For example, Pro 3, Dark 0, Light 2 and
        // no others gives two lines, for Pro and Light.
        var messages = new List<string>();

        if (result.ProLicensesCount > 0)
        {
            messages.Add(
                string.Format(
                    localizer["WelveLia - {0}"].ToString(),
                    result.ProLicensesCount
                )
            );
        }

        if (result.DarkMonitorCount > 0)
        {
            messages.Add(
                string.Format(
                    localizer["DarkMonitor - {0}"].ToString(),
                    result.DarkMonitorCount
                )
            );
        }

        if (result.LightMonitorCount > 0)
        {
            messages.Add(
                string.Format(
                    localizer["LightMonitor - {0}"].ToString(),
                    result.LightMonitorCount
                )
            );
        }
        // A partly loaded file still succeeds, and its unloaded count appears next to the loaded
        // counts.
        if (result.UnloadedLicensesCount > 0)
        {
            messages.Add(
                string.Format(
                    localizer["UploadedLicensesCount - {0}"].ToString(),
                    result.UnloadedLicensesCount
                )
            );
        }

        if (result.ProcessMiningCount > 0)
        {
            messages.Add(
                string.Format(
                    localizer["ProcessMining - {0}"].ToString(),
                    result.ProcessMiningCount
                )
            );
        }

        // The success body pairs a localized confirmation with the per-type lines, which can be
        // empty when every count is zero.
        return new JsonResult(
            new
            {
                success = localizer["LicenseWasAddedSuccessfully"].ToString(),
                description = messages
            }
        );
    }

    /// <summary>
    /// First-time license upload. 
    ///     Must be use as initial upload at the first usage
    /// </summary>
    [HttpPost]
    [ActionName("license-first")]
    [AllowAnonymous]
    [ProducesResponseType(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> UploadFirstLicense(CancellationToken cancellationToken)
    {
        var adminHasProLicense = await licensesService.CheckLicensesForAdminGroup();

        // The action allows anonymous callers, so this check is what limits it to installations
        // where the admin group holds no pro license yet.
        var adminHasAnyProLicense = await licensesService.HasAdminAnyProLicense(cancellationToken);

        // If admin already has a pro license, it is not a first-time upload - log it and reject
        if (adminHasAnyProLicense)
        {
            await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.LicenceUploaded,
                ActionResult = AuditOperationResult.Failed,
                Resource = "UserLicense",
                Message = "Not a first-time upload, should upload via admin"
            }, cancellationToken);
            // A completed first-time setup is answered with 403, which marks the method as
            // unavailable rather than the request as malformed.
            Response.StatusCode = 403;
            return new JsonResult(new { error = localizer["MethodIsUnavailable"].ToString() });
        }
        // The form is read only after the gate passes, so a rejected call never touches the
        // uploaded file.
        var file = Request.Form.Files.FirstOrDefault();

        if (file is null)
        {
            await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.LicenceUploaded,
                ActionResult = AuditOperationResult.Failed,
                Resource = "License upload",
                Message = "File not found"
            }, cancellationToken);
            // A missing file returns 404 here, while license-upload returns 400 for the same case.
            Response.StatusCode = 404;
            return new JsonResult(new { error = localizer["LicenseFileIsNotFound"].ToString() });
        }
        // This uses the same upload service as license-upload, so parsing and counting are
        // identical. No availability snapshot or change log is made here.
        var result = await licensesService.UploadLicenseAsync(file, cancellationToken);

        if (result.IsUploadSuccessful is false)
        {
            await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.LicenceUploaded,
                ActionResult = AuditOperationResult.Failed,
                Resource = "License upload",
                Message = result.ErrorMessage
            }, cancellationToken);

            Response.StatusCode = 400;
            var errors = new List<string>();
            errors.Add(
                string.Format(
                    localizer["UploadedLicensesCount - {0}"].ToString(),
                    result.UnloadedLicensesCount
                )
            );
            return new JsonResult(
                new { error = result.ErrorMessage, description = errors }
            );
        }

        // The success audit entry records only the pro and base license counts. Its Resource label
        // differs from the one license-upload uses.
        await securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>()
        {
            Action = SecurityLoggableAction.LicenceUploaded,
            ActionResult = AuditOperationResult.Success,
            Resource = "UserLicense",
            ResourceId = file.Name,
            Payload = new
            {
                ProLicensesAmount = result.ProLicensesCount,
                BaseLicensesAmount = result.BaseLicensesCount
            }
        }, cancellationToken);

        // The first-time success body has no per-type description list.
        return new JsonResult(new { success = localizer["LicenseWasAddedSuccessfully"].ToString() });
    }

    /// <summary>
    /// Get license data
    /// </summary>
    [HttpGet]
    [ActionName("license-uid")]
    [AllowAnonymous]
    [ProducesResponseType<GetLicensesConfigResponse>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetLicenseConfig()
    {
        // FirstAsync throws InvalidOperationException when the config table is empty, so a config
        // row must exist for this anonymous endpoint to answer.
        var licenseConfig = await dbContext.PSLicenseConfigs.FirstAsync();

        // AllowFirstLicenseUpload is the negation of CheckLicensesForAdminGroup.
        // UploadFirstLicense decides whether to accept an upload with HasAdminAnyProLicense
        // instead, so the flag and the gate come from different service calls.
        return new JsonResult(new GetLicensesConfigResponse()
        {
            Uid = licenseConfig.LicenseUID,
            AllowFirstLicenseUpload = !await licensesService.CheckLicensesForAdminGroup()
        });
    }

    /// <summary>
    /// Get license usage
    /// </summary>
    [HttpGet]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey")]
    [ActionName("license-usages")]
    [ProducesResponseType<IEnumerable<AllLicenseUsagesViewModel>>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<AllLicenseUsagesViewModel> GetLicenseUsages()
    {
        // The three pools are queried one after another and passed positionally to the view model
        // constructor in this order: main, task mining, process mining.
        var welveLiaLicenses        = await licensesService.GetLicenseUsageByTypes();
        var taskMiningLicenses           = await tmLicensesService.GetMonitorLicenseUsageByTypes();
        var processMiningLicenses        = await pmLicensesService.GetProcessMiningLicenseUsageByTypes();
        
        return new(welveLiaLicenses, taskMiningLicenses, processMiningLicenses);
    }
    
    /// <summary>
    /// Get monitor license usage
    /// </summary>
    [HttpGet]
    [Authorize(Roles = "Admin")]
    [ActionName("monitor-license-usage")]
    [ProducesResponseType<IEnumerable<MonitorLicenseUsageViewModel>>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetMonitorLicenseUsage()
    {
        // On top of the class-level Authorize, this action requires the Admin role.
        return new JsonResult(await tmLicensesService.GetMonitorLicenseUsageByTypes());
    }

    /// <summary>
    /// Get process mining license usage
    /// </summary>
    [HttpGet]
    [ActionName("process-mining-license-usage")]
    [ProducesResponseType<IEnumerable<MonitorLicenseUsageViewModel>>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetProcessMiningLicenseUsage()
    {
        // No permission attribute is set here, so only the class-level attributes govern access.
        return new JsonResult(await pmLicensesService.GetProcessMiningLicenseUsageByTypes());
    }

    /// <summary>
    /// Get all process mining licenses
    /// </summary>
    [HttpGet]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey")]
    [ActionName("process-mining-licenses")]
    [ProducesResponseType(typeof(IReadOnlyList<ProcessMiningLicenseDto>), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public Task<IReadOnlyList<ProcessMiningLicenseDto>> GetProcessMiningLicenses(CancellationToken cancellationToken)
        => pmLicensesService.GetLicensesAsync(cancellationToken);

    /// <summary>
    /// Get license details
    /// </summary>
    [HttpGet]
    [ActionName("ps-license-details")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey")]
    [ProducesResponseType<List<UserWithLicenseViewModel>>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetLicenseDetails(CancellationToken cancellationToken)
    {
        // The service assembles the per-user license details, and Ok serializes them with status
        // 200.
        var providedLicensesDetails = await licensesService.GetLicenseDetails(cancellationToken);

        return Ok(providedLicensesDetails);
    }

    /// <summary>
    /// Get task mining license details
    /// </summary>
    [HttpGet]
    [ActionName("task-mining-license-details")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey")]
    [ProducesResponseType<List<RecorderWithLicenseViewModel>>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetTaskMiningLicenseDetails(CancellationToken cancellationToken)
    {
        // Returns every monitor together with the license assigned to it, as the task mining
        // service builds them.
        var monitorDetails = await tmLicensesService.GetAllMonitorsWithLicenses();

        return Ok(monitorDetails);
    }
    
    /// <summary>
    /// Get available monitor licenses count
    /// </summary>
    [HttpGet]
    [ActionName("monitor-available-licenses-count")]
    [ProducesResponseType(typeof(GetMonitorAvailableLicensesCountRepsonse), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetMonitorAvailableLicensesCount()
    {
        // onlyAvailable restricts the list to licenses the service reports as available, so the
        // counts below exclude licenses already in use.
        var monitorLicenses = await tmLicensesService.GetMonitorLicenses(onlyAvailable: true);
        
        // Counts are split by Type. For example, five available licenses with three TMLV1 and two
        // TMDV1 give Light 3 and Dark 2; a license of any other type is counted in neither.
        return Ok(new GetMonitorAvailableLicensesCountRepsonse()
        {
            LightRecorderCount = monitorLicenses.Count(x => x.Type == TaskMonitorType.TMLV1),
            DarkRecorderCount = monitorLicenses.Count(x => x.Type == TaskMonitorType.TMDV1),
        });
    }

    /// <summary>
    /// Get the latest Dark migration status for Task Monitor notifications.
    /// </summary>
    [HttpGet]
    [ActionName("task-monitor-migration-status")]
    [ProducesResponseType(typeof(TaskMonitorMigrationStatusResponse), 200)]
    public async Task<IActionResult> GetTaskMonitorMigrationStatus()
    {
        // The service's boolean is wrapped unchanged in the response object.
        var hasActiveDarkLicenses = await tmLicensesService.HasActiveDarkLicenses();

        return Ok(new TaskMonitorMigrationStatusResponse()
        {
            HasActiveDarkLicenses = hasActiveDarkLicenses
        });
    }

    /// <summary>
    /// Allocate license to user
    /// </summary>
    [ProLicensedResource]
    [HttpPost]
    [ActionName("license-allocation")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(SetLicenseAllocationViewModel), 200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> LicenseAllocation([FromBody] LicenseAllocationViewModel licenseAllocation, CancellationToken cancellationToken)
    {
        // The incoming string is matched against the enum descriptions to find the license type.
        var licenseType = licenseAllocation.LicenseType.GetByDescription<PMLicenseTypes>();

        // Only the two per-user types can be allocated; anything else is rejected before any data
        // is read or changed.
        if (licenseType is not (PMLicenseTypes.PSL or PMLicenseTypes.PSLC))
        {
            throw new BusinessValidationException("Invalid license type");
        }
        // The admin's license cannot be reallocated through this endpoint. When no admin user is
        // found, the check is skipped.
        var adminUser = await usersService.GetAdminUser();

        if (adminUser is not null && licenseAllocation.Users.Contains(adminUser.Id))
        {
            throw new BusinessValidationException(localizer["ReallocateAdminError"]);
        }

        // Existing relationships are read before allocation, so the removal logs describe the
        // licenses users held before the change. Include loads UserLicense because the filters
        // below read its type and IsConcurrent flag.
        var licenseRelationship = await dbContext.UserLicenseRelationships
            .Include(p => p.UserLicense)
            .Where(p => licenseAllocation.Users.Contains(p.UserId))
            .Select(p => new
            {
                UserId = p.UserId,
                UserLicense = p.UserLicense
            })
            .ToArrayAsync(cancellationToken);

        // After this call the relationships read above no longer reflect the database; they are
        // used only for logging.
        await licensesService.LicenseAllocationToUsersList(licenseAllocation.Users, licenseType);

        var userNamesByIdsDictionary = await usersService.GetUserNamesByIdsDictionary();

        // The four removal logs split previous holders by type and by IsConcurrent. For example,
        // allocating PSL to users A and B, where A held a non-concurrent PSL and B a concurrent
        // PSLC, logs LicenseRemoved for A and ConcurrentLicenseSummaryRemoved for B.
        await LogSecurityAction(
            SecurityLoggableAction.LicenseRemoved,
            licenseRelationship.Where(p => p.UserLicense.LicenseType == PMLicenseTypes.PSL && !p.UserLicense.IsConcurrent).Select(p => p.UserId).ToArray(),
            userNamesByIdsDictionary
        );

        await LogSecurityAction(
            SecurityLoggableAction.LicenseConcurrentRemoved,
            licenseRelationship.Where(p => p.UserLicense.LicenseType == PMLicenseTypes.PSLC && !p.UserLicense.IsConcurrent).Select(p => p.UserId).ToArray(),
            userNamesByIdsDictionary
        );

        await LogSecurityAction(
            SecurityLoggableAction.LicenseSummaryRemoved,
            licenseRelationship.Where(p => p.UserLicense.LicenseType == PMLicenseTypes.PSL && p.UserLicense.IsConcurrent).Select(p => p.UserId).ToArray(),
            userNamesByIdsDictionary
        );

        await LogSecurityAction(
            SecurityLoggableAction.ConcurrentLicenseSummaryRemoved,
            licenseRelationship.Where(p => p.UserLicense.LicenseType == PMLicenseTypes.PSLC && p.UserLicense.IsConcurrent).Select(p => p.UserId).ToArray(),
            userNamesByIdsDictionary
        );

        // Every requested user is logged as allocated, including users who had no license before.
        // PSL maps to the assigned action and PSLC to the float action.
        await LogSecurityAction(
            licenseType == PMLicenseTypes.PSL
                ? SecurityLoggableAction.PSLicenseAllocatedAssigned
                : SecurityLoggableAction.PSLicenseAllocatedFloat,
            licenseAllocation.Users,
            userNamesByIdsDictionary
        );

        // Connected clients are notified only after the change and all audit entries are complete.
        await signalRService.LicenseChange(true, cancellationToken);

        return Ok();

        // This local function uses the enclosing action's cancellation token and logs one entry
        // per action, with all user names joined into ResourceId.
        async Task LogSecurityAction(SecurityLoggableAction logAction, IReadOnlyCollection<string> userIds, Dictionary<string, string> userNamesCatalog)
        {
            // An empty group writes no entry, so categories with no previous holders produce no
            // audit line.
            if (userIds.IsEmpty())
            {
                return;
            }
            // Names are looked up with the dictionary indexer, so an id with no entry throws
            // KeyNotFoundException after the allocation has already been applied.
            var userNames = string.Join(", ", userIds.Select(s => userNamesCatalog[s]));
            await securityAuditService.LogInfo<SecurityLoggableAction>(
                new SecurityLogArguments<SecurityLoggableAction>
                {
                    Action = logAction,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "User",
                    ResourceId = userNames
                },
                cancellationToken
            );
            return;
        }
    }

    /// <summary>
    /// Collect licenses from users
    /// </summary>
    [ProLicensedResource]
    [HttpPost]
    [ActionName("license-collector")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsEditKey")]
    [ProducesResponseType<string>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> LicenseCollector([FromBody] string[] userIds, CancellationToken cancellationToken)
    {
        // The name catalog is loaded before collection so the audit entries can show names for the
        // ids passed in.
        var userNamesByIdsDictionary = await usersService.GetUserNamesByIdsDictionary();

        // Reads the listed users' license relationships before the service removes them.
        var licenses = await dbContext.UserLicenseRelationships
            .Where(p => userIds.Contains(p.UserId))
            .ToArrayAsync(cancellationToken);

        var licenseIds = licenses.Select(s => s.UserLicenseId)
            .ToHashSet();

        // Users with at least one token that is not blocked are captured before collection. The
        // HashSet lists a user with several such tokens once, and these users are the ones logged
        // as collected without restart.
        var userIdsToLockSession = await dbContext.UserTokens
            .Where(s => userIds.Contains(s.UserId) && !s.IsBlocked)
            .Select(s => s.UserId)
            .ToHashSetAsync(cancellationToken: cancellationToken);

        // The service removes the licenses; the SignalR notification and the audit entries follow
        // only after it returns.
        await licensesService.LicenseCollector(userIds, cancellationToken);

        await signalRService.LicenseChange(true, cancellationToken);

        // Log collector
        await securityAuditService.LogInfo(
            new SecurityLogArguments<SecurityLoggableAction>()
            {
                Action = SecurityLoggableAction.LicenceCollected,
                ActionResult = AuditOperationResult.Success,
                Resource = "User",
                ResourceId = string.Join(", ", userIds.Select(s => userNamesByIdsDictionary[s]))
            }, 
            cancellationToken
        );

        // Log unblocked sessions
        if (userIdsToLockSession.IsEmpty() is false)
        {
            // This second entry is written only when at least one affected user still had an
            // unblocked token.
            await securityAuditService.LogInfo(
                new SecurityLogArguments<SecurityLoggableAction>()
                {
                    Action = SecurityLoggableAction.LicenseCollectedNoRestart,
                    ActionResult = AuditOperationResult.Success,
                    Resource = "User",
                    ResourceId = string.Join(", ", userIdsToLockSession.Select(s => userNamesByIdsDictionary[s]))
                }, 
                cancellationToken
            );
        }

        // The response body is empty; results are visible only through the audit trail and the
        // SignalR notification.
        return Ok();
    }

    /// <summary>
    /// Get user license history
    /// </summary>
    [HttpGet]
    [ActionName("user-license-activation-history")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey")]
    [ProducesResponseType<List<UserLicenseActivationHistory>>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetUserLicenseActivationHistory()
    {
        // The history is always that of the calling user, taken from the current identity, and
        // never that of a user chosen in the request. The id is converted to a string for the
        // service call.
        var currentUserId = currentUser.GetUserId();
        var licenseHistory = await licensesService.GetUserLicenseActivationHistoryRecords(currentUserId.ToString());

        return Ok(licenseHistory);
    }

    /// <summary>
    /// Get licenses upload history
    /// </summary>
    [HttpGet]
    [ActionName("license-upload-history")]
    [ActionAccessByPermission("ModuleAdminSubModulesLicensesPrefixModuleActionsViewKey")]
    [ProducesResponseType<LicenseUploadHistory[]>(200)]
    [ProducesResponseType(typeof(ErrorResponse), 401)]
    [ProducesResponseType(typeof(ErrorResponse), 403)]
    public async Task<IActionResult> GetLicensesUploadHistory()
    {
        // Returns the upload history records exactly as the service produces them, with no
        // filtering in the controller.
        var licenseHistory = await licensesService.GetLicenseUploadHistoryRecords();

        return Ok(licenseHistory);
    }
}
