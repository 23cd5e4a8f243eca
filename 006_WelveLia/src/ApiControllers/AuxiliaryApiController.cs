namespace WelveLia.ApiControllers;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DTOs.Core.Identity.UserConnector;
using Helpers;
using Infrastructure.Auth.ActionFilters;
using MapsterMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Services.Interfaces;
using Services.Interfaces.Core.Identity;
using Services.Interfaces.Core.Licensing;
using Shared.Operations;
using SerializationTypes.Responses;
using ViewModels.Settings;

/// <summary>
/// Controller for Auxiliary actions.
/// </summary>
[Route("api/v0/[action]")]
[Tags("Auxiliary API")]
[ApiController]
public class AuxiliaryApiController : ControllerBase
{
    /// <summary>
    /// Actions are routed by ActionName under api/v0/, so settings/password-policy is served at
    /// api/v0/settings/password-policy. The class carries no [Authorize], and the version action's
    /// doc says it serves anonymous callers.
    /// </summary>
    private readonly IUserConnectorService<OpenIdUserConnectorDTO> _openIdConnectorService;
    private readonly ISettingsService _settingsService;
    private readonly IMapper _mapper;
    private readonly ILogger<SettingsApiController> _logger;
    private readonly ILicensesService _licensesService;

    /// <summary>
    /// Initializes a new instance of the <see cref="AuxiliaryApiController"/> class.
    /// </summary>
    /// <param name="openIdConnectorService">
    /// <see cref="IUserConnectorService{T}"/>.
    /// </param>
    /// <param name="settingsService"><see cref="ISettingsService"/> object.</param>
    /// <param name="mapper">Mapster mapper.</param>
    /// <param name="licensesService">
    /// <see cref="ILicensesService"/>.
    /// </param>
    public AuxiliaryApiController(
        IUserConnectorService<OpenIdUserConnectorDTO> openIdConnectorService,
        ISettingsService settingsService,
        IMapper mapper,
        ILicensesService licensesService)
    {
        this._openIdConnectorService = openIdConnectorService;
        this._settingsService = settingsService;
        this._mapper = mapper;
        this._licensesService = licensesService;
    }

    /// <summary>
    /// Sets the selected language in Cookie.
    /// </summary>
    /// <param name="culture">Culture.</param>
    /// <returns>Ok.</returns>
    /// <response code="200">Returns Ok.</response>
    /// <response code="403">Action is rejected with <see cref="ErrorResponse"/> object with error code and message.</response>
    [HttpPost]
    [ActionName("set-language")]
    public IActionResult SetLanguage(string culture)
    {
        // RequestCulture(string) uses the one name for both culture and UI culture, so "de-DE"
        // becomes the cookie value "c=de-DE|uic=de-DE".
        var value = Microsoft.AspNetCore.Localization.CookieRequestCultureProvider.MakeCookieValue(
            new Microsoft.AspNetCore.Localization.RequestCulture(culture));

        // The cookie lasts one year from now, counted in UTC. Without Expires it would be a
        // session cookie, dropped when the browser closes.
        var newDate = DateTimeOffset.UtcNow.AddYears(1);

        Response.Cookies.Append(
            Microsoft.AspNetCore.Localization.CookieRequestCultureProvider.DefaultCookieName,
            value,
            new CookieOptions { Expires = newDate });

        // The body echoes the full name=value pair, e.g. ".AspNetCore.Culture=c=de-DE|uic=de-DE".
        return Ok(Microsoft.AspNetCore.Localization.CookieRequestCultureProvider.DefaultCookieName + "=" + value);
    }

    /// <summary>
    /// Returns Version information of the WelveLia Application.
    /// public actions for anonymous, no authorization is required
    /// </summary>
    /// <returns>Version information of the WelveLia Application.</returns>
    /// <response code="200">Returns Version information of the WelveLia Application.</response>
    [HttpGet]
    [ActionName("version")]
    [ProducesResponseType(typeof(AppVersionRecord), StatusCodes.Status200OK)]
    public IActionResult GetVersion()
    {
        // The product key is fixed. Only the version part comes from AppHelper.
        var productKey = "enterprise";
        return Ok(new AppVersionRecord(productKey, AppHelper.GetAppVersion()));
    }

    /// <summary>
    /// Returns common UI settings.
    /// </summary>
    /// <returns>Common UI settings.</returns>
    /// <response code="200">Returns login settings data <see cref="LoginPageSettingsViewModel"/>.</response>
    [HttpGet]
    [ActionName("login-settings")]
    [ProducesResponseType(typeof(LoginPageSettingsViewModel), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetSettingsAsync()
    {
        var openIdConnectors = await this._openIdConnectorService.GetActiveConnectorsAsync();
        List<LoginOpenIdConnectorViewModel> openIdConnectorSettings;
        switch (openIdConnectors.Status)
        {
            // A JsonResult with no StatusCode is sent as 200, so callers see this error only in
            // the body.
            case StatusOperation.Exception:
                return new JsonResult(new ErrorResponse(openIdConnectors.Exception.Message));
            case StatusOperation.NotFound:
                openIdConnectorSettings = new List<LoginOpenIdConnectorViewModel>();
                break;
            case StatusOperation.Success:
                openIdConnectorSettings = this._mapper.Map<List<LoginOpenIdConnectorViewModel>>(openIdConnectors.Result);
                break;
            // Any status other than the three handled above fails the request.
            default:
                throw new ArgumentOutOfRangeException();
        }

        var useAdAuth = false;
        var isSliderDisplayed = true;
        var signUpEnabled = false;
        try
        {
            var adLoginSettings = await this._settingsService.GetAdLoginSettings();
            // Any exception here is logged and leaves AD login off. That includes bool.Parse
            // rejecting a value other than a case-insensitive "true" or "false".
            useAdAuth = bool.Parse(adLoginSettings.Setting["EnableAdLogin"].Value);
        }
        catch (Exception e)
        {
            this._logger?.LogError(e, "Exception was occured while getting AD Login settings data");
        }

        try
        {
            var loginPageSettings = await this._settingsService.GetLoginPageSettings();
            isSliderDisplayed = loginPageSettings != null && bool.Parse(loginPageSettings.Setting["DisplaySlider"].Value);
        }
        catch (Exception e)
        {
            this._logger?.LogError(e, "Exception was occured while getting login page settings data");
        }

        // The first licence upload is offered only while this check returns false.
        var hasAnyProLicense = await this._licensesService.CheckLicensesForAdminGroup();
        var result = new LoginPageSettingsViewModel
        {
            OpenIdSettings = openIdConnectorSettings,
            AdSettings = new AdSettingsViewModel() { UseAdAuth = useAdAuth },
            SliderSettings = new SliderSettingsViewModel() { IsDisplayed = isSliderDisplayed },
            SignUpEnabled = signUpEnabled,
            AllowFirstLicenseUpload = !hasAnyProLicense,
        };
        return Ok(result);
    }

    /// <summary>
    /// Get password policy settings.
    /// </summary>
    /// <returns>Password policy settings.</returns>
    /// <response code="200">Password policy settings</response>
    [HttpGet]
    [ActionName("settings/password-policy")]
    public async Task<IActionResult> GetPasswordPolicy()
    {
        var settings = await this._settingsService.GetPasswordPolicySettings();
        // There is no try/catch here, unlike the login settings. A value that int.Parse or
        // bool.Parse rejects, e.g. "8.0" or "yes", fails the whole request.
        var requiredLength = int.Parse(settings.Setting["RequiredLength"].Value);
        var requireNonAlphanumeric = bool.Parse(settings.Setting["RequireNonAlphanumeric"].Value);
        var requireLowercase = bool.Parse(settings.Setting["RequireLowercase"].Value);
        var requireUppercase = bool.Parse(settings.Setting["RequireUppercase"].Value);
        var requireDigit = bool.Parse(settings.Setting["RequireDigit"].Value);

        // This is an anonymous object. With ASP.NET Core's default web JSON options the names go
        // out camelCased, e.g. requiredLength.
        return Ok(new { RequiredLength = requiredLength, RequireNonAlphanumeric = requireNonAlphanumeric, RequireLowercase = requireLowercase, RequireUppercase = requireUppercase, RequireDigit = requireDigit });
    }

    /// <summary>
    /// Data structure of the version record.
    /// </summary>
    /// <param name="ProductKey">Product name.</param>
    /// <param name="Version">Version number.</param>
    private record AppVersionRecord(string ProductKey, string Version);
}
