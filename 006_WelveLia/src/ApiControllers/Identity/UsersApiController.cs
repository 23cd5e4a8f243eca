/*
 * Provides the user administration API: searching, exporting, reading, creating, updating and
 * deleting users, changing passwords, starting a directory import and fetching filter catalogs.
 * Nearly every action delegates to the CRUD service. Validators, the role manager and the policy
 * services are resolved per request through FromServices instead of being held by the controller.
 * Actions that return a user profile first rewrite its avatar URL against the current request's
 * host. Write actions add the Pro licence attribute on top of the class-level authorization,
 * blocked-token and base licence checks.
 */
using FluentValidation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.Common;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Extensions;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels;
using WelveLia.Infrastructure.Identity.UserCrud;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Services.Core.Identity.ImportLdapGroupAndUsers;
using WelveLia.UserAuth;
using WelveLia.ViewModels.Paginator;
using WelveLia.ViewModels.User;

namespace WelveLia.ApiControllers.Identity
{
    [ApiController]
    [Tags("Users API")]
    [Route("api/v0/users")]
    [Consumes("application/json"), Produces("application/json")]
    [Authorize, CheckBlockedTokens, BaseLicensedResource]
    public class UsersApiController : ControllerBase
    {
        /// <summary>
        /// Used only by the filter catalog endpoint; every other action goes through
        /// _userCrudService.
        /// </summary>
        private readonly IUsersService _usersService;
        private readonly IUserCrudService _userCrudService;

        public UsersApiController(IUsersService usersService, IUserCrudService userCrudService)
        {
            _usersService = usersService;
            _userCrudService = userCrudService;
        }

        /// <summary>
        /// The filter arrives in the JSON body, hence POST rather than GET, and the paginator from
        /// the CRUD service is returned unchanged. Several permission keys are listed for this one
        /// action.
        /// </summary>
        [HttpPost("search")]
        [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsViewKey", "ModuleProcessMapFunctionsApprovalEditorActionsExecuteKey", "ModuleProcessMapFunctionsApprovalApproverActionsExecuteKey", "ModuleProcessToolsSubModulesApprovalPrefixModuleActionsEditKey", "ModuleProcessToolsSubModulesApprovalPrefixModuleActionsViewKey")]
        [ProducesResponseType(typeof(UsersBasePaginator), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<UsersBasePaginator> Search([FromBody] UserFilterRequest filter, CancellationToken cancellationToken)
        {
            return await _userCrudService.Search(filter, cancellationToken);
        }

        [HttpGet("export/xlsx")]
        [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsViewKey")]
        public async Task<IActionResult> ExportToExcel(CancellationToken cancellationToken)
        {
            var result = await _userCrudService.ExportToExcel(cancellationToken);
            // The service returns the workbook content, which is sent with the OpenXML spreadsheet
            // MIME type and the fixed download name users.xlsx.
            return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "users.xlsx");
        }

        /// <summary>
        /// The route name GetById is what Create uses to build the Location header of its 201
        /// response, so renaming it breaks that link.
        /// </summary>
        [HttpGet("{id}", Name = "GetById")]
        [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsEditKey")]
        [ProducesResponseType(typeof(UserProfileDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<UserProfileDto> GetById([FromRoute] string id, CancellationToken cancellationToken)
        {
            var user = await _userCrudService.GetById(id, cancellationToken);
            // Applying the request host needs the current HttpContext, so this step runs in the
            // controller after the service call and mutates the returned DTO before it is sent.
            user.EnrichAvatarUrlWithHost(HttpContext);
            return user;
        }

        [HttpGet("{id}/lite")]
        [ProducesResponseType(typeof(UserLiteDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<UserLiteDto> GetByIdLite(string id, CancellationToken cancellationToken)
        {
            // Applies the same host enrichment as GetById, but to the smaller DTO.
            var user = await _userCrudService.GetByIdLite(id, cancellationToken);
            user.EnrichAvatarUrlWithHost(HttpContext);
            return user;
        }

        [HttpDelete("{id}")]
        [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsEditKey")]
        [ProLicensedResource]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> Delete(string id, [FromServices] IAccessPolicyService accessPolicyService, CancellationToken cancellationToken)
        {
            // The access policy service is resolved for this request and handed to the CRUD
            // service; when the call finishes, 204 with no body is returned.
            await _userCrudService.Delete(id, accessPolicyService, cancellationToken);
            return NoContent();
        }

        [HttpPost]
        [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsEditKey")]
        [ProLicensedResource]
        [ProducesResponseType(typeof(string), StatusCodes.Status201Created)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        public async Task<IActionResult> Create([FromBody] UserCreateDto user, [FromServices] IValidator<UserCreateDto> validator, [FromServices] RoleManager<ApplicationRole> roleManager, CancellationToken cancellationToken)
        {
            // The validator and role manager come from DI per request and are passed through, and
            // the service returns the new user's id.
            var id = await _userCrudService.Create(user, validator, roleManager, cancellationToken);

            // CreatedAtRoute resolves the GetById route with the new id to produce a Location
            // header for the new user, and the body is an anonymous object holding only that id,
            // serialized as {"id": ...}.
            return CreatedAtRoute("GetById", new { id }, new { id });
        }

        [HttpPut("{id}")]
        [ProLicensedResource]
        [ActionAccessByPermission("ModuleAdminSubModulesUsersPrefixModuleActionsEditKey")]
        [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
        [ProducesResponseType(StatusCodes.Status400BadRequest)]
        [ProducesResponseType(StatusCodes.Status409Conflict)]
        public async Task<IActionResult> Update(string id, [FromBody] UserUpdateDto dto, [FromServices] IValidator<UserUpdateDto> validator, [FromServices] RoleManager<ApplicationRole> roleManager, [FromServices] IAccessRulesCommandService accessRulesCommandService, CancellationToken cancellationToken)
        {
            // The route id and the body DTO are passed with the per-request validator, role
            // manager and access rules command service; 204 is returned once the update completes.
            await _userCrudService.Update(id, dto, validator, roleManager, accessRulesCommandService, cancellationToken);
            return NoContent();
        }

        [ProLicensedResource]
        [HttpPut("{id}/password")]
        [ProducesResponseType(StatusCodes.Status200OK)]
        [ProducesResponseType(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType(StatusCodes.Status403Forbidden)]
        public async Task<IActionResult> ChangeUserPassword(string id, [FromBody] UserPasswordChangeDto dto, [FromServices] IValidator<UserPasswordChangeDto> validator, [FromServices] WelveLia.Application.Common.Interfaces.ICurrentUser currentUser, CancellationToken cancellationToken)
        {
            // The acting user's id from ICurrentUser is converted to a string and passed next to
            // the target id, so the service receives both who is acting and whose password
            // changes.
            await _userCrudService.ChangePassword(id, currentUser.GetUserId().ToString(), dto, validator, cancellationToken);
            return Ok();
        }

        [HttpPost("import-ad-users")]
        [ProLicensedResource]
        [Authorize(Roles = "Admin")]
        [ProducesResponseType<string>(StatusCodes.Status200OK)]
        [ProducesResponseType<ErrorResponse>(StatusCodes.Status401Unauthorized)]
        [ProducesResponseType<ErrorResponse>(StatusCodes.Status403Forbidden)]
        public IActionResult ImportActiveDirectoryUsers(CancellationToken cancellationToken)
        {
            // This only enqueues the LDAP import job and returns at once. Hangfire records the
            // method call expression instead of running it, and at execution time it supplies its
            // own cancellation token for CancellationToken parameters, so the request's token has
            // no effect on the job.
            var jobLink = Hangfire.BackgroundJob.Enqueue<LdapUsersImportJob>(job => job.Execute(null, CancellationToken.None));
            // The monitoring API of the current job storage is used with the job id that Enqueue
            // returned.
            var monitoringApi = Hangfire.JobStorage.Current.GetMonitoringApi();
            // GetJobFullName turns that job id into a string, which becomes the 200 response body.
            return Ok(monitoringApi.GetJobFullName(jobLink));
        }

        [ProLicensedResource]
        [HttpGet("policy-filter-catalog")]
        public async Task<Application.DTOs.Common.UserFilterCatalogsDto> GetUsersFilterCatalog([FromQuery] bool includeAdmin = false, CancellationToken cancellationToken = default)
        {
            // When the query string omits includeAdmin it defaults to false, and the value is
            // passed straight to the users service along with the request's cancellation token.
            return await _usersService.GetUsersFilterCatalog(includeAdmin, cancellationToken);
        }
    }
}
