/*
 * Exposes one GET endpoint that returns catalog metadata to external API callers. A request first
 * passes the authorization policy, the licence attribute and a per-action permission filter.
 * Query-string values then bind into a request object and the caller's claims become a user
 * object. Both go to the injected query service, whose result is returned as the response body.
 * The client may cache that response for 60 seconds, kept separate for each Personal-Access-Token
 * header value.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using WelveLia.Application.DTOs.ExternalApi.V1;
using WelveLia.Application.Interfaces.ExternalApi;

namespace WelveLia.ApiControllers.ExternalApi.V1;

/// <summary>
/// External API controller for read-only catalog metadata consumed by developers.
/// </summary>
[Microsoft.AspNetCore.Mvc.ApiController]
[Authorize(Policy = "ExternalApiPolicy")]
[WelveLia.Infrastructure.Auth.Licence.BaseLicensedResource]
[Microsoft.AspNetCore.Http.Tags("External API v1")]
[Microsoft.AspNetCore.Mvc.Route("api/external/v1/catalogs")]
[Microsoft.AspNetCore.Mvc.ProducesResponseType<WelveLia.SerializationTypes.Responses.ErrorResponse>(StatusCodes.Status401Unauthorized)]
[Microsoft.AspNetCore.Mvc.ProducesResponseType<WelveLia.SerializationTypes.Responses.ErrorResponse>(StatusCodes.Status403Forbidden)]
[Microsoft.AspNetCore.Mvc.ProducesResponseType<WelveLia.SerializationTypes.Responses.ErrorResponse>(StatusCodes.Status500InternalServerError)]
public sealed class CatalogsController : Microsoft.AspNetCore.Mvc.ControllerBase
{
    /// <summary>
    /// Set once by dependency injection through the constructor; the controller does no catalog
    /// lookup of its own and keeps no other state.
    /// </summary>
    private readonly ICatalogsQueryService _catalogsQueryService;

    public CatalogsController(ICatalogsQueryService catalogsQueryService)
    {
        _catalogsQueryService = catalogsQueryService;
    }

    /// <summary>
    /// Lists catalog metadata for the authenticated PAT owner.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.HttpGet]
    [WelveLia.Infrastructure.Auth.ActionFilters.ActionAccessByPermission(
        "ModuleProcessToolsSubModulesCatalogsPrefixModuleActionsViewKey")]
    [Microsoft.AspNetCore.Mvc.ResponseCache(
        Order = 1,
        Duration = 60,
        Location = Microsoft.AspNetCore.Mvc.ResponseCacheLocation.Client,
        VaryByHeader = "Personal-Access-Token")]
    [Microsoft.AspNetCore.Mvc.ProducesResponseType<CatalogListResponse>(StatusCodes.Status200OK)]
    [Microsoft.AspNetCore.Mvc.ProducesResponseType<Microsoft.AspNetCore.Mvc.ValidationProblemDetails>(StatusCodes.Status400BadRequest)]
    public async Task<CatalogListResponse> GetCatalogs(
        [Microsoft.AspNetCore.Mvc.FromQuery] CatalogListRequest request,
        CancellationToken cancellationToken)
    {
        // Built from the current request's principal, which only exists here after authorization
        // has passed, so the service receives the caller's identity.
        Services.Interfaces.Core.Identity.Users.UserDto user =
            new Services.Interfaces.Core.Identity.Users.UserDto(User);
        // Passing the request's cancellation token lets the query stop early if the client aborts
        // the call.
        return await _catalogsQueryService.GetCatalogsAsync(request, user, cancellationToken);
    }
}
