/*
 * Serves an HTTP API for reading and saving application settings and for managing user connectors
 * of the LDAP and OpenID kinds. It also offers a few standalone checks: the SMTP connection, the
 * AD login flag and the entry assembly's identity. The connector actions dispatch on the request's
 * Type string to the LDAP or OpenID connector service and probe the connection before writing.
 * They then pass each create, update or delete outcome to GetAnswerByOperationAsync, which turns
 * the operation status into a JSON response and writes a security audit entry after a successful
 * create or update. For LDAP connectors, a create or update may also register a recurring
 * user-import job keyed job_connector_id_{id}, and a delete removes the job with that key.
 */
using System.Reflection;
using System.Text.Json;
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Identity.Interfaces;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Infrastructure.Notification.Options;
using WelveLia.Models.Audit;
using WelveLia.SerializationTypes;
using WelveLia.SerializationTypes.Responses;
using WelveLia.SerializationTypes.UserConnector;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.UserAuth;
using WelveLia.ViewModels;
using WelveLia.ViewModels.Interfaces;
using WelveLia.ViewModels.Paginator;
using WelveLia.ViewModels.UserConnectors;

namespace WelveLia.ApiControllers;

/// <summary>
/// Each action's URL is this template with [action] replaced by the action's ActionName, so
/// "user-connector/{id}" resolves to api/v0/settings/user-connector/{id}, with the route value
/// bound to the id parameter. The class-level Authorize applies to every action except those marked
/// AllowAnonymous. The blocked-token filter attribute is applied to the whole class as well.
/// </summary>
[CheckBlockedTokensAttribute]
[Authorize]
[ApiController]
[Route("api/v0/settings/[action]")]
[Tags("Settings API")]
public class SettingsApiController : ControllerBase
{
    /// <summary>
    /// Injected collaborators. The two generic connector services handle type-specific work for
    /// LDAP and OpenID. UserConnectorService is used for work that does not depend on the type:
    /// lookup by id, delete, and filling in user counts.
    /// </summary>
    private readonly ISettingsService                                              _settingsService;
    private readonly IMapper                                                       _mapper;
    private readonly ILogger<SettingsApiController>                                _logger;
    private readonly IMailService                                                  _mailService;
    private readonly ISecurityAuditService                                         _securityAuditService;
    private readonly UserConnectorService                                          _userConnectorService;
    private readonly IAuthService                                                  _authService;
    private readonly IUserConnectorService<LdapUserConnectorDTO>                   _ldapConnectorService;
    private readonly IUserConnectorService<OpenIdUserConnectorDTO>                 _openIdConnectorService;
    private readonly IStringLocalizer<SharedResource>                              _localizer;
    private readonly SignalRService                                                _signalRService;
    private readonly ILdapCronSettingsService                                      _ldapCronSettingsService;
    private readonly IImportUserService                                            _importUserService;

    public SettingsApiController(
        ISettingsService                         settingsService,
        IMapper                                  mapper,
        ILogger<SettingsApiController>           logger,
        IMailService                             mailService,
        ISecurityAuditService                    securityAuditService,
        UserConnectorService                     userConnectorService,
        IAuthService authService,
        IUserConnectorService<LdapUserConnectorDTO>   ldapConnectorService,
        IUserConnectorService<OpenIdUserConnectorDTO>     openIdConnectorService,
        IStringLocalizer<SharedResource>              localizer,
        SignalRService                                signalRService,
        ILdapCronSettingsService ldapCronSettingsService)
    {
        this._settingsService   = settingsService;
        this._mapper   = mapper;
        this._logger   = logger;
        this._mailService = mailService;
        this._securityAuditService = securityAuditService;
        this._userConnectorService = userConnectorService;
        this._authService = authService;
        this._ldapConnectorService = ldapConnectorService;
        this._openIdConnectorService = openIdConnectorService;
        this._localizer = localizer;
        this._signalRService = signalRService;
        this._ldapCronSettingsService = ldapCronSettingsService;
    }


    [HttpGet]
    [ActionName("get-allocation-settings")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(AllocationSettings), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetAllocationSettingsAsync()
    {
        // The service's typed allocation settings are returned as they are, with no mapping in the
        // controller.
        var result = await this._settingsService.GetTypedAllocationSettings();

        return Ok(result);
    }

    /// <summary>
    /// Anonymous, so clients that have not signed in can read whether UX analysis is turned on.
    /// </summary>
    [HttpGet]
    [ActionName("get-ux-analysis-enabled")]
    [AllowAnonymous]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetUxAnalysisEnabled()
    {
        // The setting is looked up by the enum's integer value. The result is then indexed by the
        // group name UxAnalysis and the entry Enabled, and that entry's stored Value is returned
        // unchanged.
        var res = await this._settingsService.GetSettingByKeyAsync((int)SettingsKey.UxAnalysis);
        return Ok(res["UxAnalysis"].Setting["Enabled"].Value);
    }

    [HttpGet]
    [ActionName("get-agreement-state")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(bool), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public Task<IActionResult> GetAgreementState()
    {
        // Always answers false; no service is consulted.
        return Task.FromResult<IActionResult>(Ok(false));
    }

    [HttpGet]
    [ActionName("all")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(Dictionary<string, Settings>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetSettingByKey(int? key)
    {
        // With a key query parameter, for example ?key=3, only the setting group for that integer
        // key is returned. Without one, every setting group is returned.
        return key is { } keyValue
            ? Ok(await this._settingsService.GetSettingByKeyAsync(keyValue))
            : Ok(await this._settingsService.GetAllSettingsAsync());
    }

    [Authorize]
    [HttpPost]
    [ActionName("save")]
    [ProLicensedResource]
    [ActionAccessByPermission("ModuleAdminSubModulesSettingsPrefixModuleActionsEditKey", "ModuleProcessToolsSubModulesApprovalPrefixModuleActionsEditKey")]
    [ProducesResponseType(typeof(string), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> CreateOrUpdateLSettings(
        [FromBody] Dictionary<string, Settings> settings)
    {
        // A null body throws a BusinessValidationException with the localized PayLoadNotFound
        // message rather than returning an error result.
        if (settings is null)
        {
            throw new BusinessValidationException(this._localizer["PayLoadNotFound"]);
        }

        // Each dictionary entry is saved by a separate call, with its string key passed alongside.
        // An empty dictionary saves nothing but still sends the update event. If one save throws,
        // the loop stops: later keys are not passed to the service and no event is sent.
        foreach (var key in settings.Keys)
        {
            await this._settingsService.CreateOrUpdateSettingAsync(settings[key], key);
        }

        // Sent once, after every key has been written, so listeners get a single notification per
        // request rather than one per key.
        await this._signalRService.SettingsUpdatedEvent();

        return Ok(new SuccessResponse(this._localizer["SavedSuccessful"]));
    }

    [Authorize]
    [HttpGet]
    [ActionName("keys")]
    [ProducesResponseType(typeof(List<SettingsKeyViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public IActionResult GetAllSettingsKeys()
    {
        // The admin check is done in code rather than by attribute, and non-admins receive a
        // Forbid result.
        if (!HttpContext.User.IsAdmin())
        {
            return Forbid(_localizer["AccessDenied"].ToString());
        }

        // Builds one entry per enum name by parsing the name back to its value. For example, a
        // member named UxAnalysis yields Name "UxAnalysis" and an Id equal to its integer value.
        // Two names sharing one value would both appear with the same Id.
        var result = Enum.GetNames(typeof(SettingsKey))
            .Select(s => new SettingsKeyViewModel()
                { Id = (int)Enum.Parse(typeof(SettingsKey), s), Name = s }).ToList();

        return Ok(result);
    }


    /// <summary>
    /// Anonymous, so clients that have not signed in can learn whether AD login is enabled.
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    [ActionName("ad")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public async Task<IActionResult> GetAdSettings()
    {
        // Defaults to false, but it is only returned when the read and parse below succeed.
        var settings = false;
        try
        {
            var result = await this._settingsService.GetAdLoginSettings();
            // bool.Parse accepts only "True" or "False" (in any case, with optional surrounding
            // whitespace). Any other text, or null, throws and lands in the catch below.
            settings = bool.Parse(result.Setting["EnableAdLogin"].Value);

        }
        catch (Exception exc)
        {
            this._logger.LogError(exc, "Exception was occured while getting AD Login settings data");
            // Any failure, including a value that cannot be parsed, ends in a Forbid result rather
            // than a false flag.
            return Forbid(_localizer["ExceptionAdSettings"].ToString());
        }

        // The response body has the shape {"useAdAuth": true} or {"useAdAuth": false}.
        return Ok(new
        {
            useAdAuth = settings,
        });
    }


    [HttpPost]
    [BaseLicensedResource]
    [ActionName("user-connector/list")]
    [ProducesResponseType(typeof(IEnumerable<LdapUserConnectorViewModel>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetUserConnectors(
        [FromBody] UserConnectorsPaginator input,
        CancellationToken cToken = default)
    {
        // Dispatch compares the request's Type string with the enum member's name, so matching is
        // exact and case-sensitive: "Ldap" matches, while "ldap" falls to the 400 default.
        switch (input.Type)
        {
            case var type when type == Domain.Core.Identity.Enums.UserConnectorType.Ldap.ToString():
            {
                // The result is counted and mapped before its status is examined. A null result
                // becomes an empty list, so mapping and user-count filling run even when the
                // operation did not succeed.
                var operation = await _ldapConnectorService.GetAllConnectorsAsync(input, cToken);
                var operationCount = operation.Result?.Count() ?? 0;
                var viewModelList = _mapper.Map<List<LdapUserConnectorDTO>, List<LdapUserConnectorViewModel>>(operation.Result?.ToList() ?? []);
                // FillUsersCountAsync's return value is not used, so the counts are filled into
                // the view models themselves. That is why it must run before they are serialized
                // below.
                await _userConnectorService.FillUsersCountAsync(viewModelList, cToken);
                // Serialized to a JsonElement with camelCase names, so that the paginator's
                // UserConnectors field can carry either connector view-model type.
                var mappedResult = JsonSerializer.SerializeToElement(viewModelList, new JsonSerializerOptions()
                    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                // An Exception status returns an ErrorResponse with JsonResult's default status
                // code, since none is set. NotFound returns an empty page with TotalCount 0.
                // Success echoes Pager and SearchText, with TotalCount equal to the number of
                // connectors in the result: three connectors returned give TotalCount 3. Any other
                // status throws.
                return operation.Status switch
                {
                    Shared.Operations.StatusOperation.Exception => new JsonResult(new ErrorResponse(operation.Exception.Message)),
                    Shared.Operations.StatusOperation.NotFound => new JsonResult(new UserConnectorsPaginator
                    {
                        Pager = input.Pager,
                        SearchText = input.SearchText,
                        TotalCount = 0,
                        UserConnectors = JsonSerializer.Deserialize<JsonElement>("[]"),
                    }),
                    Shared.Operations.StatusOperation.Success => new JsonResult(new UserConnectorsPaginator
                    {
                        Pager   = input.Pager, SearchText = input.SearchText,
                        TotalCount = operationCount,
                        UserConnectors = mappedResult,
                    }),
                    _ => throw new ArgumentOutOfRangeException(),
                };
            }
            // Same flow as the LDAP branch, using the OpenID DTO and view-model types.
            case var type when type == Domain.Core.Identity.Enums.UserConnectorType.OpenId.ToString():
            {
                var operation = await _openIdConnectorService.GetAllConnectorsAsync(input, cToken);
                var operationCount = operation.Result?.Count() ?? 0;
                var viewModelList = _mapper.Map<List<OpenIdUserConnectorDTO>, List<OpenIdUserConnectorViewModel>>(operation.Result?.ToList() ?? []);
                await _userConnectorService.FillUsersCountAsync(viewModelList, cToken);
                var mappedResult = JsonSerializer.SerializeToElement(viewModelList, new JsonSerializerOptions()
                    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                return operation.Status switch
                {
                    Shared.Operations.StatusOperation.Exception => new JsonResult(new ErrorResponse(operation.Exception.Message)),
                    Shared.Operations.StatusOperation.NotFound => new JsonResult(new UserConnectorsPaginator
                    {
                        Pager = input.Pager,
                        SearchText = input.SearchText,
                        TotalCount = 0,
                        UserConnectors = JsonSerializer.Deserialize<JsonElement>("[]"),
                    }),
                    Shared.Operations.StatusOperation.Success => new JsonResult(new UserConnectorsPaginator
                    {
                        Pager   = input.Pager, SearchText = input.SearchText,
                        TotalCount = operationCount,
                        UserConnectors = mappedResult,
                    }),
                    _ => throw new ArgumentOutOfRangeException(),
                };
            }
            default:
                // An unrecognised type is answered with 400 here, whereas the create and update
                // actions answer 404 for the same case.
                return new JsonResult(new ErrorResponse(this._localizer["UserConnectorTypeIsNotRecognized"].ToString())) { StatusCode = StatusCodes.Status400BadRequest };
        }
    }

    [HttpPost]
    [ProLicensedResource]
    [ActionName("user-connector")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<LdapUserConnectorViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> CreateUserConnector(
        [FromBody] InputUserConnectorViewModel input,
        CancellationToken cToken = default)
    {
        // Non-admins get an explicit 403 JSON error body here rather than a Forbid result.
        if (!HttpContext.User.IsAdmin())
        {
            return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
        }

        Shared.Operations.IOperationResult operationThatChecksConnection;

        switch (input.Type)
        {
            case var type when type == Domain.Core.Identity.Enums.UserConnectorType.Ldap.ToString():
                // LDAP connectivity is probed only when the connector is enabled. A disabled LDAP
                // connector is treated as a successful check, so it can be saved without a
                // reachable server.
                if (input.IsEnabled)
                {
                    operationThatChecksConnection = await _authService.CheckLdapConnection(_mapper.Map<LdapUserConnectorDTO>(input), cToken);
                }
                else
                {
                    operationThatChecksConnection = Shared.Operations.OperationResult.Success();
                }

                break;
            case var type when type == Domain.Core.Identity.Enums.UserConnectorType.OpenId.ToString():
                // The OpenID connection is checked whether or not the connector is enabled.
                operationThatChecksConnection = await _openIdConnectorService.CheckConnectionAsync(_mapper.Map<OpenIdUserConnectorDTO>(input), cToken);

                break;
            default:
                return ResponseHelper.ErrorResponse(this._localizer["UserConnectorTypeIsNotRecognized"].ToString(), StatusCodes.Status404NotFound);
        }

        // A failed check is rewrapped as an error operation, so GetAnswerByOperationAsync maps its
        // exception to the same localized 400 messages a failed create would get. The create is
        // never attempted in that case.
        if (operationThatChecksConnection.Status == Shared.Operations.StatusOperation.Exception)
        {
            return await GetAnswerByOperationAsync(
                TypeResponseOperation.Create,
                Shared.Operations.OperationResult.Error<LdapUserConnectorDTO>(operationThatChecksConnection.Exception),
                input,
                cToken);
        }

        Shared.Operations.IOperationResult<AbstractUserConnectorDTO> operation;
        switch (input.Type)
        {
            case var type when type == Domain.Core.Identity.Enums.UserConnectorType.Ldap.ToString():
                // The mapped DTO is kept because the scheduling step below needs the requested
                // cron settings and the connector's enabled flag.
                var ldapDto = _mapper.Map<LdapUserConnectorDTO>(input);
                operation = await _ldapConnectorService.CreateConnectorAsync(ldapDto, cToken);

                // A job is scheduled only when the create succeeded, the request asked for an
                // enabled cron, and the result is an LDAP DTO. The key uses the created
                // connector's id: id 12 gives job_connector_id_12, the same key the delete action
                // removes.
                if (operation.Status == Shared.Operations.StatusOperation.Success
                    && ldapDto.CronSettings is { IsEnabled: true }
                    && operation.Result is LdapUserConnectorDTO createdDto)
                {
                    var cronSettings = createdDto.CronSettings;
                    // The job is registered as active only when both its cron settings and the
                    // requested connector are enabled. Otherwise it is registered with isEnabled
                    // false.
                    var scheduleResult = await ScheduleLdapUserImportJob(
                        $"job_connector_id_{createdDto.Connector?.Id}",
                        ldapDto,
                        cronSettings,
                        cronSettings.IsEnabled && ldapDto.Connector.IsEnabled);
                    // A scheduling failure returns 400 with the exception text even though the
                    // create call had already reported success. No audit entry is written in that
                    // case.
                    if (scheduleResult.Status == Shared.Operations.StatusOperation.Exception)
                    {
                        return ResponseHelper.ErrorResponse(scheduleResult.Exception.Message, StatusCodes.Status400BadRequest);
                    }
                }

                break;
            case var type when type == Domain.Core.Identity.Enums.UserConnectorType.OpenId.ToString():
                operation = await _openIdConnectorService.CreateConnectorAsync(_mapper.Map<OpenIdUserConnectorDTO>(input), cToken);

                break;
            default:
                return ResponseHelper.ErrorResponse(this._localizer["UserConnectorTypeIsNotRecognized"].ToString(), StatusCodes.Status404NotFound);
        }

        // The create outcome, whether success or failure, is turned into the HTTP response here,
        // and the security audit entry is written on success.
        return await GetAnswerByOperationAsync(TypeResponseOperation.Create, operation, input, cToken);
    }

    /// <summary>
    /// Access is limited by the Admin role attribute instead of the in-code IsAdmin check used by
    /// the other connector actions.
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "Admin")]
    [ActionName("user-connector/check-connection")]
    [ProducesResponseType(typeof(SuccessResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> CheckUserConnectorConnection(
        [FromBody] InputUserConnectorViewModel input,
        CancellationToken cancellationToken)
    {
        Shared.Operations.IOperationResult operation;
        // Types are matched against the literal strings "Ldap" and "OpenId", so only these two
        // exact, case-sensitive values reach a check. Anything else gets 404.
        switch (input.Type)
        {
            case "Ldap":
                operation =
                    await _authService.CheckLdapConnection(_mapper.Map<LdapUserConnectorDTO>(input),
                        cancellationToken);
                break;
            case "OpenId":
                operation =
                    await _openIdConnectorService.CheckConnectionAsync(_mapper.Map<OpenIdUserConnectorDTO>(input), cancellationToken);
                break;
            default:
                return ResponseHelper.ErrorResponse(
                    this._localizer["UserConnectorTypeIsNotRecognized"],
                    StatusCodes.Status404NotFound);
        }

        // Any status other than Exception counts as a successful check. A connection-failed
        // exception gives a localized message with the exception text inserted. An LdapException
        // gives a message formatted with its numeric error code and text. Any other exception
        // returns its raw message. All failures use 400.
        return operation.Status switch
        {
            Shared.Operations.StatusOperation.Exception =>
                operation.Exception switch
                {
                    Application.Exceptions.UserConnector.UserConnectorConnectionFailedException =>
                        ResponseHelper.ErrorResponse(
                            this._localizer["UserConnectorConnectionFailed", operation.Exception.Message],
                            StatusCodes.Status400BadRequest),
                    System.DirectoryServices.Protocols.LdapException ldapEx =>
                        ResponseHelper.ErrorResponse(
                            this._localizer["UserConnectorLdapException",
                                ldapEx.ErrorCode,
                                ldapEx.Message],
                            StatusCodes.Status400BadRequest),
                    _ =>
                        ResponseHelper.ErrorResponse(
                            operation.Exception.Message,
                            StatusCodes.Status400BadRequest),
                },
            _ => ResponseHelper.SuccessResponse(
                this._localizer["UserConnectorConnectionCheckSuccess"]),
        };
    }


    [HttpGet]
    [BaseLicensedResource]
    [ActionName("user-connector/{id}")]
    [ProducesResponseType(typeof(LdapUserConnectorViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetUserConnectorById(
        [FromRoute] int id,
        CancellationToken cToken = default)
    {
        // Non-admins get an explicit 403 JSON error body.
        if (!HttpContext.User.IsAdmin())
        {
            return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
        }

        // The lookup by id does not depend on the connector type, so the caller does not need to
        // know it.
        var operation = await _userConnectorService.GetConnectorViewModelByIdAsync(id, cToken);

        // An Exception status returns an ErrorResponse with JsonResult's default status code.
        // NotFound gives 404 and AccessDenied gives 403. Aborted is rethrown as
        // OperationCanceledException, and any other status throws.
        return operation.Status switch
        {
            Shared.Operations.StatusOperation.Exception => new JsonResult(new ErrorResponse(operation.Exception.Message)),
            Shared.Operations.StatusOperation.NotFound => new JsonResult(new ErrorResponse(this._localizer["UserConnectorNotFound"].ToString())) { StatusCode = StatusCodes.Status404NotFound },
            Shared.Operations.StatusOperation.Success => new JsonResult(operation.Result),
            Shared.Operations.StatusOperation.AccessDenied => new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden },
            Shared.Operations.StatusOperation.Aborted => throw new OperationCanceledException(),
            _ => throw new ArgumentOutOfRangeException(),
        };
    }


    [HttpPut]
    [ProLicensedResource]
    [ActionName("user-connector/{id}")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<LdapUserConnectorViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> UpdateUserConnector(
        [FromRoute] int id,
        [FromBody] InputUserConnectorViewModel input,
        CancellationToken cToken = default)
    {
        // Non-admins get an explicit 403 JSON error body.
        if (!HttpContext.User.IsAdmin())
        {
            return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
        }

        // Starts as a success, so a disabled connector of either type skips the connection check
        // entirely.
        Shared.Operations.IOperationResult operationThatChecksConnection = Shared.Operations.OperationResult.Success();

        // Only enabled connectors are probed. A disabled connector with an unrecognised Type gets
        // past this block and is rejected by the second switch, which answers with a plain {error}
        // body instead of an ErrorResponse.
        if (input.IsEnabled)
        {
            switch (input.Type)
            {
                case var type when type == Domain.Core.Identity.Enums.UserConnectorType.Ldap.ToString():
                    operationThatChecksConnection = await _authService.CheckLdapConnection(_mapper.Map<LdapUserConnectorDTO>(input), cToken);

                    break;
                case var type when type == Domain.Core.Identity.Enums.UserConnectorType.OpenId.ToString():
                    operationThatChecksConnection = await _openIdConnectorService.CheckConnectionAsync(_mapper.Map<OpenIdUserConnectorDTO>(input), cToken);

                    break;
                default:
                    return ResponseHelper.ErrorResponse(this._localizer["UserConnectorTypeIsNotRecognized"].ToString(), StatusCodes.Status404NotFound);
            }
        }

        // A failed check is reported through the same exception-to-message mapping, and the update
        // is not attempted.
        if (operationThatChecksConnection.Status == Shared.Operations.StatusOperation.Exception)
        {
            return await GetAnswerByOperationAsync(
                TypeResponseOperation.Create,
                Shared.Operations.OperationResult.Error<LdapUserConnectorDTO>(operationThatChecksConnection.Exception),
                input,
                cToken);
        }

        Shared.Operations.IOperationResult<AbstractUserConnectorDTO> operation;
        switch (input.Type)
        {
            case var type when type == Domain.Core.Identity.Enums.UserConnectorType.Ldap.ToString():
                // The mapped DTO is kept because the scheduling step below needs its cron
                // settings, its connector flag and its Id.
                var ldapDto = _mapper.Map<LdapUserConnectorDTO>(input);
                operation = await _ldapConnectorService.UpdateConnectorAsync(id, ldapDto, cToken);

                // Unlike create, scheduling runs for any non-null cron settings after a successful
                // update. A request that turns cron off therefore re-registers the job as inactive
                // rather than skipping it. The key is built from the DTO's Id.
                if (operation.Status == Shared.Operations.StatusOperation.Success && ldapDto.CronSettings is not null)
                {
                    var cronSettings = ldapDto.CronSettings;
                    var scheduleResult = await ScheduleLdapUserImportJob(
                        $"job_connector_id_{ldapDto.Id}",
                        ldapDto,
                        cronSettings,
                        cronSettings.IsEnabled && ldapDto.Connector.IsEnabled);
                    // A scheduling failure returns 400 even though the update call had already
                    // reported success, and no audit entry is written.
                    if (scheduleResult.Status == Shared.Operations.StatusOperation.Exception)
                    {
                        return ResponseHelper.ErrorResponse(scheduleResult.Exception.Message, StatusCodes.Status400BadRequest);
                    }
                }

                break;
            case var type when type == Domain.Core.Identity.Enums.UserConnectorType.OpenId.ToString():
                operation = await _openIdConnectorService.UpdateConnectorAsync(id, _mapper.Map<OpenIdUserConnectorDTO>(input), cToken);

                break;
            default:
                // This default answers with an anonymous {error} body rather than an
                // ErrorResponse.
                return new JsonResult(new { error = this._localizer["UserConnectorTypeIsNotRecognized"].ToString() }) { StatusCode = StatusCodes.Status404NotFound };
        }

        // The update outcome becomes the response, with an audit entry on success.
        return await GetAnswerByOperationAsync(Domain.Common.Enums.TypeResponseOperation.Update, operation, input, cToken);
    }

    /// <summary>
    /// Reads the LDAP settings on every call to choose which import method the job will invoke.
    /// With IsNotConcurrent set, it uses the concurrency-disabled import; otherwise it uses the
    /// regular one. Both lambdas refer to the connector passed in here and use
    /// CancellationToken.None, so job runs are not tied to the HTTP request's cancellation. The
    /// cron expression, time zone and enabled flag are passed through unchanged.
    /// </summary>
    private async Task<Shared.Operations.IOperationResult> ScheduleLdapUserImportJob(
        string jobId,
        LdapUserConnectorDTO connector,
        CronSettingsDTO cronSettings,
        bool isEnabled)
    {
        var ldapSettings = await _settingsService.GetTypedLdapSettings();

        return ldapSettings.IsNotConcurrent
            ? _ldapCronSettingsService.AddOrUpdateCronJob(
                jobId,
                () => _importUserService.ImportLdapUserConcurrentDisabledAsync(connector, CancellationToken.None),
                cronSettings.Expression,
                cronSettings.TimeZone,
                isEnabled)
            : _ldapCronSettingsService.AddOrUpdateCronJob(
                jobId,
                () => _importUserService.ImportLdapUserAsync(connector, CancellationToken.None),
                cronSettings.Expression,
                cronSettings.TimeZone,
                isEnabled);
    }


    [HttpDelete]
    [ProLicensedResource]
    [ActionName("user-connector/{id}")]
    [ProducesResponseType(typeof(SuccessWithDataResponse<LdapUserConnectorViewModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> DeleteLdapUserConnector([FromRoute] int id, CancellationToken cToken = default)
    {
        // Non-admins get an explicit 403 JSON error body.
        if (!HttpContext.User.IsAdmin())
        {
            return new JsonResult(new ErrorResponse(_localizer["AccessDenied"].ToString())) { StatusCode = StatusCodes.Status403Forbidden };
        }

        // The service returns the connector's type along with the outcome. That type later decides
        // which view model and message the answer uses.
        var (type, operation) = await _userConnectorService.DeleteConnectorAsync(id, cToken);

        // The key matches the one built at create and update. Removal runs for every connector
        // type and whatever status the delete returned.
        var jobId = $"job_connector_id_{id}";
        var cleanupResult = _ldapCronSettingsService.RemoveIfExistCronJob(jobId);
        // A cleanup failure returns 400, and the delete outcome is then not reported.
        if (cleanupResult.Status == Shared.Operations.StatusOperation.Exception)
        {
            return ResponseHelper.ErrorResponse(cleanupResult.Exception.Message, StatusCodes.Status400BadRequest);
        }

        // A minimal input carrying only the type is built, because for a delete the answer method
        // reads nothing but Type; the audit step is skipped for deletes.
        return await GetAnswerByOperationAsync(Domain.Common.Enums.TypeResponseOperation.Delete, operation, new InputUserConnectorViewModel(){Type = type }, cToken);
    }

    [HttpGet]
    [ActionName("user-connector/entry-attributes")]
    [ProducesResponseType(typeof(EntryAttributes), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetAllEntryAttributes(string connectorType)
    {
        // The connectorType query value is matched exactly against "Ldap" and "OpenId" to return
        // the helper's static attribute list. Any other value, or none, gives 404.
        return connectorType switch
        {
            "Ldap" => new JsonResult(Helpers.EntryAttributesHelper.LdapEntryAttributes) { StatusCode = StatusCodes.Status200OK },
            "OpenId" => new JsonResult(Helpers.EntryAttributesHelper.OpenIdEntryAttributes) { StatusCode = StatusCodes.Status200OK },
            _ => new JsonResult(new ErrorResponse(this._localizer["NotFound"])) { StatusCode = StatusCodes.Status404NotFound },
        };
    }

    [HttpGet]
    [ActionName("check-smtp")]
    [BaseLicensedResource]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    public Task<Models.Email.SmtpTestResult> CheckSmtpSettings([FromQuery] Models.Email.SmtpTestRequest request,
        CancellationToken cancellationToken)
    {
        // The options are built only from the query values and not from stored settings, so SMTP
        // parameters can be tested before they are saved. The credentials are copied even when
        // anonymous auth is requested.
        var options = new SmtpConnectionOptions
        {
            Server = request.Server,
            Port = request.Port,
            UseSsl = request.UseSsl,
            UseTls = request.UseTls,
            UseAnonymousAuth = request.UseAnonymousAuth,
            Credentials = new SmtpCredentials
            {
                Login = request.Login,
                Password = request.Password,
            },
        };

        // The mail service's task is returned directly, and its SmtpTestResult becomes the
        // response body.
        return this._mailService.CheckConnectAndAuthorizationSmtp(options, cancellationToken);
    }

    /// <summary>
    /// Turns a connector operation into the HTTP answer in three stages. First, error statuses
    /// return or throw immediately, and only Success falls through. Next, a Create or Update writes
    /// a security audit entry of the changed fields. Finally, the result is mapped to a view model,
    /// its user count is filled in, and a localized message is chosen by operation type.
    /// </summary>
    private async Task<IActionResult> GetAnswerByOperationAsync(
        TypeResponseOperation type,
        Shared.Operations.IOperationResult<AbstractUserConnectorDTO> operation,
        InputUserConnectorViewModel input,
        CancellationToken cancellationToken)
    {
        switch (operation.Status)
        {
            case Shared.Operations.StatusOperation.Exception:
            {
                // Each recognised exception type gets its own localized 400 message, formatted
                // with the exception's details; the LDAP case also includes the numeric error
                // code. Any other exception returns its raw message with 400.
                switch (operation.Exception)
                {
                    case Application.Exceptions.UserConnector.UserConnectorDuplicateException:
                        return new JsonResult(new ErrorResponse(this._localizer["UserConnectorWithTheSameNameAlreadyExists"].ToString())) { StatusCode = StatusCodes.Status400BadRequest };
                    case Application.Exceptions.UserConnector.UserConnectorConnectionFailedException ucConEx :
                        return new JsonResult(new ErrorResponse(string.Format(this._localizer["UserConnectorConnectionFailed"].ToString(), ucConEx.Message))) { StatusCode = StatusCodes.Status400BadRequest };
                    case System.DirectoryServices.Protocols.LdapException ldapEx:
                        return new JsonResult(new ErrorResponse(string.Format(this._localizer["UserConnectorLdapException"].ToString(), ldapEx.ErrorCode, ldapEx.Message))) { StatusCode = StatusCodes.Status400BadRequest };
                    case Application.Exceptions.UserConnector.UserConnectorClaimsNotSupportedException ucCClaimsNot:
                        return new JsonResult(new ErrorResponse(string.Format(this._localizer["UserConnectorClaimsNotSupported"].ToString(), ucCClaimsNot.Message))) { StatusCode = StatusCodes.Status400BadRequest };
                    default:
                        return new JsonResult(new ErrorResponse(operation.Exception.Message)) { StatusCode = StatusCodes.Status400BadRequest };
                }
            }
            case Shared.Operations.StatusOperation.NotFound:
                return new JsonResult(new { error = this._localizer["UserConnectorNotFound"].ToString() }) { StatusCode = StatusCodes.Status404NotFound };

            case Shared.Operations.StatusOperation.AccessDenied:
                return new JsonResult(new { error = this._localizer["AccessDenied"].ToString() }) { StatusCode = StatusCodes.Status403Forbidden };
            case Shared.Operations.StatusOperation.Aborted:
                throw new OperationCanceledException();

            // Any status not handled above throws, leaving Success as the only status that falls
            // through to the code below.
            case var _ when operation.Status != Shared.Operations.StatusOperation.Success:
                throw new ArgumentOutOfRangeException();
        }

        // Deletes skip the audit step.
        if (type is TypeResponseOperation.Update or TypeResponseOperation.Create)
        {
            switch (input.Type)
            {
                case var connectorType when connectorType == Domain.Core.Identity.Enums.UserConnectorType.Ldap.ToString():
                {
                    // The request, mapped to a DTO, is compared with the result the service
                    // returned. Each difference record puts its ParameterName into both
                    // dictionaries, with NewValue in CurrentValue and OldValue in PreviousValue.
                    // For example, a record (Port, old 389, new 636) logs {Port: 636} and {Port:
                    // 389}. ToDictionary throws if two records share a ParameterName.
                    var dif = _mapper.Map<LdapUserConnectorDTO>(input).ShowDifferenceWithDto(operation.Result as LdapUserConnectorDTO);
                    var difRec = dif.ToList();
                    await this._securityAuditService.LogWarning(new SecurityLogArguments<SecurityLoggableAction>
                    {
                        Action = SecurityLoggableAction.LdapConnectionEdited,
                        ActionResult = AuditOperationResult.Success,
                        Resource = "Settings",
                        ResourceId = "ldap",
                        CurrentValue = difRec.ToDictionary(p => p.ParameterName, p => p.NewValue),
                        PreviousValue = difRec.ToDictionary(p => p.ParameterName, p => p.OldValue),
                    });
                    break;
                }
                case var connectorType when connectorType == Domain.Core.Identity.Enums.UserConnectorType.OpenId.ToString():
                {
                    // Same diff and audit steps for OpenID, using the same action, resource and
                    // resource id values as the LDAP branch.
                    var dif = _mapper.Map<OpenIdUserConnectorDTO>(input).ShowDifferenceWithDto(operation.Result as OpenIdUserConnectorDTO);
                    var difRec = dif.ToList();
                    await this._securityAuditService.LogWarning(new SecurityLogArguments<SecurityLoggableAction>
                    {
                        Action = SecurityLoggableAction.LdapConnectionEdited,
                        ActionResult = AuditOperationResult.Success,
                        Resource = "Settings",
                        ResourceId = "ldap",
                        CurrentValue = difRec.ToDictionary(p => p.ParameterName, p => p.NewValue),
                        PreviousValue = difRec.ToDictionary(p => p.ParameterName, p => p.OldValue),
                    });
                    break;
                }
                default:
                    // An unrecognised type returns 404 before any mapping is done.
                    return new JsonResult(new { error = this._localizer["UserConnectorTypeIsNotRecognized"].ToString() }){ StatusCode = StatusCodes.Status404NotFound };
            }
        }

        switch (input.Type)
        {
            case var connectorType when connectorType == Domain.Core.Identity.Enums.UserConnectorType.Ldap.ToString():
            {
                // The LDAP result is mapped without a type check, so whatever DTO the operation
                // returned is passed to the mapper.
                var viewModelObject = _mapper.Map<LdapUserConnectorViewModel>(operation.Result);
                await _userConnectorService.FillUsersCountAsync([viewModelObject], cancellationToken);
                // The message is chosen by operation type. Any type other than Create, Update or
                // Delete throws.
                var message = type switch
                {
                    TypeResponseOperation.Create => this._localizer["UserConnectorWasCreatedSuccessfully"].ToString(),
                    TypeResponseOperation.Update => this._localizer["UserConnectorWasUpdatedSuccessfully"].ToString(),
                    TypeResponseOperation.Delete => this._localizer["UserConnectorWasDeletedSuccessfully"].ToString(),
                    _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
                };
                // The body wraps the message, the literal section name "UserConnector" and the
                // filled view model.
                return new JsonResult(new SuccessWithDataResponse<LdapUserConnectorViewModel>(message, "UserConnector", viewModelObject));
            }
            case var connectorType when connectorType == Domain.Core.Identity.Enums.UserConnectorType.OpenId.ToString():
            {
                // The OpenID branch requires an OpenID DTO as the result. Otherwise it throws
                // InvalidOperationException naming the actual type, or "no result" when the result
                // is null.
                if (operation.Result is not OpenIdUserConnectorDTO ucDto)
                    throw new InvalidOperationException(
                        $"OpenID connector operation returned {operation.Result?.GetType().Name ?? "no result"}.");
                var viewModelObject = _mapper.Map<OpenIdUserConnectorViewModel>(ucDto);
                await _userConnectorService.FillUsersCountAsync([viewModelObject], cancellationToken);
                var message = type switch
                {
                    TypeResponseOperation.Create => this._localizer["UserConnectorWasCreatedSuccessfully"].ToString(),
                    TypeResponseOperation.Update => this._localizer["UserConnectorWasUpdatedSuccessfully"].ToString(),
                    TypeResponseOperation.Delete => this._localizer["UserConnectorWasDeletedSuccessfully"].ToString(),
                    _ => throw new ArgumentOutOfRangeException(nameof(type), type, null),
                };
                // Same body shape as the LDAP branch, carrying the OpenID view model.
                return new JsonResult(new SuccessWithDataResponse<OpenIdUserConnectorViewModel>(message, "UserConnector", viewModelObject));
            }
            default:
                return new JsonResult(new { error = this._localizer["UserConnectorTypeIsNotRecognized"].ToString() }){ StatusCode = StatusCodes.Status404NotFound };
        }
    }


    /// <summary>
    /// Anonymous, so any client can read the build identity.
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    [ActionName("assembly-hash")]
    [ProducesResponseType(typeof(Guid), StatusCodes.Status200OK)]
    public IActionResult GetAssemblyHash()
    {
        var assembly  = Assembly.GetEntryAssembly();
        // ModuleVersionId is the GUID stored in the entry module's metadata. It differs between
        // builds whose compiled content differs, so a changed value marks a different build.
        return new JsonResult(assembly!.ManifestModule.ModuleVersionId);
    }

    /// <summary>
    /// Returns system static rules.
    /// </summary>
    [HttpGet]
    [BaseLicensedResource]
    [ActionName("system-rules")]
    public ViewModels.SystemStaticRulesDto GetSystemStaticRules(
        [FromServices] Services.Interfaces.ISystemStaticRulesService service)
    {
        // The service is resolved for this action alone through FromServices, and its result is
        // returned unchanged.
        var result = service.Get();
        return result;
    }

}
