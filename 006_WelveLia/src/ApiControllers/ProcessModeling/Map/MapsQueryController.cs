/*
 * Serves read-only HTTP queries about process maps: canvases, branches, versions, drafts, approval
 * state, permissions, usage links and element properties. Most actions hand their route and query
 * values to one injected query service and wrap the result. The canvas actions first resolve a
 * branch id, then pass it to the shared GetCanvasResult helper. Several actions turn a null
 * service result into a 404 with ProblemDetails, and three of them also catch exceptions, log them
 * and return a 500. The controller holds no mutable state of its own; its fields only keep the
 * injected services for the length of the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;
using WelveLia.ViewModels;
using System.ComponentModel.DataAnnotations;

namespace WelveLia.ApiControllers.ProcessModeling.Map;

/// <summary>
/// The authorization, blocked-token and licence attributes here apply to every action in the class.
/// Per-map checks come from the ResourceAccess attribute on each action, which looks at the route
/// value marked with ResourceId.
/// </summary>
[ApiController]
[Authorize]
[CheckBlockedTokens]
[BaseLicensedResource]
[Route("api/v0/query/maps")]
public class MapsQueryController(
    IBranchResolverService branchResolver,
    IMapCanvasQueryService canvasQuery,
    IMapQueryService mapQuery,
    IMapPermissionsService mapPermissionsService,
    IMapUsageService mapUsage,
    IApprovalProcessQueryFacade approvalProcessQuery,
    IUserQueryService userQueryService,
    IAccessEvaluationService accessEvaluationService,
    ILogger<MapsQueryController> logger) : ControllerBase
{
    /// <summary>
    /// The primary-constructor parameters are copied into readonly fields, so each action works
    /// with the services injected for the current request.
    /// </summary>
    private readonly IBranchResolverService _branchResolver = branchResolver;
    private readonly IMapCanvasQueryService _canvasQuery = canvasQuery;
    private readonly IMapQueryService _mapQuery = mapQuery;
    private readonly IMapPermissionsService _mapPermissionsService = mapPermissionsService;
    private readonly IMapUsageService _mapUsage = mapUsage;
    private readonly IApprovalProcessQueryFacade _approvalProcessQuery = approvalProcessQuery;
    private readonly IUserQueryService _userQueryService = userQueryService;
    private readonly IAccessEvaluationService _accessEvaluationService = accessEvaluationService;
    private readonly ILogger<MapsQueryController> _logger = logger;

    #region GET Endpoints


    /// <summary>
    /// The action itself needs only Reader access to the map, but the edit flags in the response
    /// also need Editor access, which is checked inside the method.
    /// </summary>
    [HttpGet("{mapId:guid}/approval-process")]
    [ProducesResponseType(typeof(ApprovalProcessViewModel), StatusCodes.Status200OK)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<ApprovalProcessViewModel> GetApprovalProcess([FromRoute][ResourceId] Guid mapId, CancellationToken cancellationToken)
    {
        // The caller is rebuilt from the request's claims principal so the approval facade and the
        // access check can both use the same identity.
        var currentUser = new UserDto(User);

        // Checks Editor rights on this one map, passed as a single-item list of its id string. A
        // user who is only a Reader gets false here, so both edit flags come out false whatever
        // the facade reports.
        var hasAccess = await _accessEvaluationService.AreResourcesAccessible(currentUser, AccessRuleResourceType.Map, AccessRole.Editor, [mapId.ToString()], cancellationToken);

        // The full user dictionary is loaded and passed to the facade together with the caller's
        // id.
        var usersDictionary = await _userQueryService.GetUsersDictionaryAsync(cancellationToken);
        var approvalProcessQueryResult = await _approvalProcessQuery.GetApprovalProcessWithAccessAsync(mapId, currentUser.Id, usersDictionary, cancellationToken);
        // IsAllowToEditApproval uses the approval state, not the facade's edit flag. If there is
        // no approval process, or its state is anything but Approved, the pattern check is true.
        // For example, an Editor viewing a map still in review gets true, and after approval gets
        // false. IsAllowToApprove is passed through without the Editor check.
        return new ApprovalProcessViewModel
        {
            ApprovalProcess = approvalProcessQueryResult.ApprovalProcess,
            IsAllowToEdit = approvalProcessQueryResult.IsAllowToEdit && hasAccess,
            IsAllowToEditApproval = (approvalProcessQueryResult?.ApprovalProcess?.CurrentState is not ApprovalState.Approved) && hasAccess,
            IsAllowToApprove = approvalProcessQueryResult.IsAllowToApprove
        };
    }

    /// <summary>
    /// Returns the usage service's task directly, with no null handling. The two boolean flags are
    /// forwarded unchanged to shape what the usage result includes.
    /// </summary>
    [HttpGet("{mapId:guid}/usage")]
    [ProducesResponseType(typeof(IReadOnlyCollection<LinksByProcessDto>), StatusCodes.Status200OK)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public Task<IReadOnlyCollection<LinksByProcessDto>> GetMapUsage(
        [FromRoute][ResourceId] Guid mapId,
        [FromQuery] bool includeOriginalNodeParent,
        [FromQuery] bool includeSpace,
        CancellationToken cancellationToken) =>
        _mapUsage.GetUsageAsync(mapId, includeOriginalNodeParent, includeSpace, cancellationToken);

    /// <summary>
    /// Forwards the source map and the referenced map id to the usage service, which returns the
    /// ids of the nodes in mapId that refer to referencedMapId.
    /// </summary>
    [HttpGet("{mapId:guid}/reference-nodes")]
    [ProducesResponseType(typeof(IReadOnlyCollection<Guid>), StatusCodes.Status200OK)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public Task<IReadOnlyCollection<Guid>> GetReferenceNodes(
        [FromRoute][ResourceId] Guid mapId,
        [FromQuery][Required] Guid referencedMapId,
        CancellationToken cancellationToken) =>
        _mapUsage.GetReferenceNodeIdsAsync(mapId, referencedMapId, cancellationToken);

    /// <summary>
    /// Takes a set of map ids from the query string instead of one id in the route. There is no
    /// ResourceAccess attribute, so only the class-level filters apply to this action.
    /// </summary>
    [HttpGet("children-state")]
    [ProducesResponseType(typeof(MapChildrenState), StatusCodes.Status200OK)]
    public Task<MapChildrenState> GetChildrenState(
        [FromQuery] Guid[] mapIds,
        CancellationToken cancellationToken) =>
        _mapUsage.GetChildrenStateAsync(mapIds, cancellationToken);

    /// <summary>
    /// Gets the active branch ID for a map
    /// </summary>
    [HttpGet("{mapId:guid}/active-branch")]
    [ProducesResponseType(typeof(MapBranchDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<IActionResult> GetActiveBranchByMapId(
        [FromRoute][ResourceId] Guid mapId,
        [FromQuery] TreeType treeType,
        CancellationToken cancellationToken)
    {
        // Resolves the branch that matches the requested tree type. A null result means the map
        // has no branch of that kind.
        var branchId = await _branchResolver.ResolveBranchByTreeTypeAsync(mapId, treeType, cancellationToken);

        // Both the missing-branch case and the found case return a ProblemDetails or DTO body, so
        // clients can tell the two apart by status code alone.
        if (!branchId.HasValue)
        {
            return NotFound(new ProblemDetails
            {
                Title = "Not Found",
                Detail = "No branch found for map."
            });
        }

        // Returns the map id from the route together with the resolved branch id.
        return Ok(new MapBranchDto
        {
            MapId = mapId,
            BranchId = branchId.Value
        });
    }

    /// <summary>
    /// Gets the canvas for a map by TreeType (Working or Published).
    /// </summary>
    [HttpGet("{mapId:guid}/canvas/by-tree")]
    [ProducesResponseType(typeof(MapDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<IActionResult> GetCanvasByTree(
        [FromRoute][ResourceId] Guid mapId,
        [FromQuery] TreeType treeType,
        CancellationToken cancellationToken)
    {
        // Uses the same tree-type branch resolution as the active-branch action, and the same 404
        // when no branch exists.
        var branchId = await _branchResolver.ResolveBranchByTreeTypeAsync(mapId, treeType, cancellationToken);

        if (!branchId.HasValue)
        {
            return NotFound(new ProblemDetails
            {
                Title = "Not Found",
                Detail = "No branch found for map."
            });
        }

        // GetCanvasResult can also return 404 if the canvas is missing. Its detail text differs
        // from the one above, so a client can see whether the branch or the canvas was absent.
        var result = await GetCanvasResult(mapId, branchId.Value, cancellationToken);
        return result;
    }

    /// <summary>
    /// Gets the canvas for a map, defaulting to the active branch (Working or Last Published)
    /// </summary>
    [HttpGet("{mapId:guid}/canvas")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [ProducesResponseType(typeof(MapDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable)]
    public async Task<IActionResult> GetCanvasByMapId(
        [FromRoute][ResourceId] Guid mapId,
        CancellationToken cancellationToken)
    {
        // Resolves a branch without a tree type and leaves the choice of default branch to the
        // resolver.
        var branchId = await _branchResolver.ResolveBranchAsync(mapId, cancellationToken);
        
        if (!branchId.HasValue)
        {
            return NotFound(new ProblemDetails
            {
                Title = "Not Found",
                Detail = "No branches found for the specified map."
            });
        }

        // When a branch is found, the response comes from the shared canvas helper, the same as
        // the by-tree action.
        var result = await GetCanvasResult(mapId, branchId.Value, cancellationToken);
        return result;
    }

    /// <summary>
    /// Because of ApiController, a targetLevel outside the LevelSettings range produces an
    /// automatic 400 with validation details before the method body runs. A value that does not fit
    /// in a byte fails binding and gets the same 400.
    /// </summary>
    [HttpGet("{mapId:guid}/level-change-warning")]
    [ProducesResponseType(typeof(MapLevelChangeWarningDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ValidationProblemDetails), StatusCodes.Status400BadRequest)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status503ServiceUnavailable)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<IActionResult> GetLevelChangeWarning(
        [FromRoute][ResourceId] Guid mapId,
        [FromQuery][Range(LevelSettings.MinLevel, LevelSettings.MaxLevel)] byte targetLevel,
        CancellationToken cancellationToken)
    {
        var currentUser = new UserDto(User);
        // The caller is passed along with the map and target level. The result is returned with Ok
        // without any null check.
        var warning = await _mapQuery.GetLevelChangeWarningAsync(mapId, targetLevel, currentUser, cancellationToken);
        return Ok(warning);
    }

    /// <summary>
    /// Explicitly specifying a branchId will return the canvas for the specified branch.
    /// </summary>
    [HttpGet("{mapId:guid}/branches/{branchId:guid}/canvas")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [ProducesResponseType(typeof(MapDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    public Task<IActionResult> GetMapCanvas(
        [FromRoute][ResourceId] Guid mapId,
        [FromRoute] Guid branchId,
        CancellationToken cancellationToken) =>
        GetCanvasResult(mapId, branchId, cancellationToken);
    /// <summary>
    /// Gets CanvasPropertyValues for a specific PropertyTemplate in a branch
    /// </summary>
    [HttpGet("{mapId:guid}/branches/{branchId:guid}/canvas-property-values")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [ProducesResponseType(typeof(IReadOnlyCollection<WelveLia.ViewModels.Map.CanvasPropertyValueDto>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetCanvasPropertyValues(
        [FromRoute][ResourceId] Guid mapId,
        [FromRoute] Guid branchId,
        [FromQuery] int propertyTemplateId,
        CancellationToken cancellationToken)
    {
        // A null result becomes 404. An empty collection is not null, so it still returns 200.
        var canvasPropertyValues = await _mapQuery.GetCanvasPropertyValuesAsync(mapId, branchId, propertyTemplateId, cancellationToken);

        if (canvasPropertyValues == null)
        {
            return NotFound(new ProblemDetails
            {
                Title = "Not Found",
                Detail = "Map projection not found."
            });
        }

        return Ok(canvasPropertyValues);
    }

    [HttpGet("{mapId:guid}/versions")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [ProducesResponseType(typeof(List<WelveLia.Application.DTOs.ProcessModeling.Versioning.BranchVersionDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetVersions(
        [FromRoute][ResourceId] Guid mapId,
        CancellationToken cancellationToken)
    {
        // Returns whatever version list the query service gives, with no existence check on the
        // map.
        var versions = await _mapQuery.GetVersionsAsync(mapId, cancellationToken);
        return Ok(versions);
    }

    /// <summary>
    /// Permissions are computed for the caller against the given map and branch, and the DTO is
    /// returned unchanged.
    /// </summary>
    [HttpGet("{mapId:guid}/branches/{branchId:guid}/permissions")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [ProducesResponseType(typeof(WelveLia.Application.DTOs.ProcessModeling.Map.MapPermissionsDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetPermissions(
        [FromRoute][ResourceId] Guid mapId,
        [FromRoute] Guid branchId,
        CancellationToken cancellationToken)
    {
        var currentUser = new UserDto(User);
        var permissions = await _mapPermissionsService.ComputePermissionsAsync(mapId, branchId, currentUser, cancellationToken);
        return Ok(permissions);
    }

    /// <summary>
    /// Same pattern as the permissions action, but it asks the permissions service for the map
    /// context instead of computed permissions.
    /// </summary>
    [HttpGet("{mapId:guid}/branches/{branchId:guid}/context")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [ProducesResponseType(typeof(WelveLia.Application.DTOs.ProcessModeling.Map.MapContextDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetContext(
        [FromRoute][ResourceId] Guid mapId,
        [FromRoute] Guid branchId,
        CancellationToken cancellationToken)
    {
        var currentUser = new UserDto(User);
        var context = await _mapPermissionsService.GetContextAsync(mapId, branchId, currentUser, cancellationToken);
        return Ok(context);
    }

    /// <summary>
    /// Calls the same GetVersionsAsync as the versions action. The difference is that it first
    /// loads the map and returns 404 if it does not exist.
    /// </summary>
    [HttpGet("{mapId:guid}/published-versions")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<IActionResult> GetPublishedVersions(
        [FromRoute][ResourceId] Guid mapId,
        CancellationToken cancellationToken)
    {
        var map = await _mapQuery.GetMapLiteAsync(mapId, cancellationToken);
        // The map loaded here is used only to test that it exists; it is not part of the response.
        if (map == null)
        {
            return NotFound(new ProblemDetails { Title = "Not Found", Detail = $"Map {mapId} not found." });
        }
        
        var versions = await _mapQuery.GetVersionsAsync(mapId, cancellationToken);
        return Ok(versions);
    }

    /// <summary>
    /// Returns the map's draft branches exactly as the query service provides them.
    /// </summary>
    [HttpGet("{mapId:guid}/drafts")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [ProducesResponseType(typeof(List<WelveLia.Application.DTOs.ProcessModeling.Versioning.DraftBranchDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> GetDraftBranches(
        [FromRoute][ResourceId] Guid mapId,
        CancellationToken cancellationToken)
    {
        var drafts = await _mapQuery.GetDraftBranchesAsync(mapId, cancellationToken);
        return Ok(drafts);
    }
    
    /// <summary>
    /// Gets the properties of a Node in a specific branch
    /// </summary>
    [HttpGet("{mapId:guid}/branches/{branchId:guid}/nodes/{nodeId:guid}/properties")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<IActionResult> GetNodeProperties(
        [FromRoute][ResourceId] Guid mapId,
        [FromRoute] Guid nodeId,
        [FromRoute] Guid branchId,
        CancellationToken cancellationToken)
    {
        // Everything, including building the caller, runs inside the try. Any exception,
        // cancellation included, is logged with the map and node ids and turned into a generic
        // 500.
        try
        {
            var currentUser = new UserDto(User);
            // The caller is passed to the node query, and the argument order is map, node, branch,
            // not the order of the route segments.
            var properties = await _mapQuery.GetNodePropertiesAsync(
                mapId, nodeId, branchId, currentUser, cancellationToken);

            // A null result means the element was not found in that branch and becomes 404 naming
            // both ids.
            if (properties == null)
            {
                return NotFound(new ProblemDetails
                {
                    Title = "Not Found",
                    Detail = $"Element {nodeId} not found in map {mapId}."
                });
            }

            return Ok(properties);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching node properties for Map {MapId}, Node {NodeId}", mapId, nodeId);
            return StatusCode(StatusCodes.Status500InternalServerError, new ProblemDetails
            {
                Title = "Internal Server Error",
                Detail = "An unexpected error occurred while fetching element properties."
            });
        }
    }

    /// <summary>
    /// Uses the same try, 404 and 500 pattern as the node properties action, but the connector
    /// query does not receive the caller.
    /// </summary>
    [HttpGet("{mapId:guid}/branches/{branchId:guid}/connectors/{connectorId:guid}/properties")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<IActionResult> GetConnectorProperties(
        [FromRoute][ResourceId] Guid mapId,
        [FromRoute] Guid connectorId,
        [FromRoute] Guid branchId,
        CancellationToken cancellationToken)
    {
        try
        {
            // The arguments are passed as map, connector, branch.
            var properties = await _mapQuery.GetConnectorPropertiesAsync(
                mapId, connectorId, branchId, cancellationToken);

            if (properties == null)
            {
                return NotFound(new ProblemDetails
                {
                    Title = "Not Found",
                    Detail = $"Connector {connectorId} not found in map {mapId}."
                });
            }

            return Ok(properties);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching connector properties for Map {MapId}, Connector {ConnectorId}", mapId, connectorId);
            return StatusCode(StatusCodes.Status500InternalServerError, new ProblemDetails
            {
                Title = "Internal Server Error",
                Detail = "An unexpected error occurred while fetching connector properties."
            });
        }
    }

    /// <summary>
    /// The route segment for versionNumber has no type constraint. A non-numeric value fails
    /// binding as an int, and ApiController then returns a 400.
    /// </summary>
    [HttpGet("{mapId:guid}/published-versions/{versionNumber}/property-templates")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<IActionResult> GetPublishedMapPropertyTemplates(
        [FromRoute][ResourceId] Guid mapId,
        [FromRoute] int versionNumber,
        CancellationToken cancellationToken)
    {
        try
        {
            // A null result means that published version of the map was not found, and becomes
            // 404.
            var templates = await _mapQuery.GetPublishedPropertyTemplatesAsync(mapId, versionNumber, cancellationToken);
            if (templates == null)
                return NotFound(new ProblemDetails
                {
                    Title = "Not Found",
                    Detail = $"Published version {versionNumber} for map {mapId} not found."
                });

            return Ok(templates);
        }
        catch (Exception ex)
        {
            // The log entry records the map id and version number so the failing version can be
            // traced.
            _logger.LogError(ex, "Error fetching property templates for Map {MapId}, Version {VersionNumber}", mapId, versionNumber);
            return StatusCode(StatusCodes.Status500InternalServerError, new ProblemDetails
            {
                Title = "Internal Server Error",
                Detail = "An unexpected error occurred while fetching property templates."
            });
        }
    }
    
    /// <summary>
    /// The caller and the includeLevelMismatch flag go to the query service, which decides which
    /// maps can be linked from mapId. The collection is returned without wrapping.
    /// </summary>
    [HttpGet("{mapId:guid}/available-for-linking")]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    [ProducesResponseType(typeof(IReadOnlyCollection<AvailableMapDto>), StatusCodes.Status200OK)]
    public async Task<IReadOnlyCollection<AvailableMapDto>> GetAvailableMapsForLinking(
        [FromRoute][ResourceId] Guid mapId,
        [FromQuery] bool includeLevelMismatch,
        CancellationToken cancellationToken)
    {
        var maps = await _mapQuery.GetAvailableMapsForLinkingAsync(
            mapId,
            new UserDto(User),
            includeLevelMismatch,
            cancellationToken);

        return maps;
    }

    /// <summary>
    /// The route carries only the linked map's id and there is no ResourceAccess attribute, so only
    /// the class-level filters apply.
    /// </summary>
    [HttpGet("linked-map-info/{linkedMapId:guid}")]
    [ProducesResponseType(typeof(LinkedMapInfoDto), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> GetLinkedMapInfo(
        [FromRoute] Guid linkedMapId,
        CancellationToken cancellationToken)
    {
        // A null result from the query service becomes 404, otherwise the info DTO is returned
        // with 200.
        var mapInfo = await _mapQuery.GetLinkedMapInfoAsync(linkedMapId, cancellationToken);

        return mapInfo != null
            ? Ok(mapInfo)
            : NotFound(new ProblemDetails
            {
                Title = "Not Found",
                Detail = "Linked map not found."
            });
    }

    #endregion

    #region Shared Logic

    /// <summary>
    /// Shared by the three canvas actions. It builds the caller from the current request's claims
    /// principal at call time and turns a null canvas into 404, so every canvas route reports a
    /// missing canvas the same way.
    /// </summary>
    private async Task<IActionResult> GetCanvasResult(Guid mapId, Guid branchId, CancellationToken ct)
    {
        var canvasDto = await _canvasQuery.GetCanvasAsync(mapId, branchId, new UserDto(User), ct);

        return canvasDto != null
            ? Ok(canvasDto)
            : NotFound(new ProblemDetails
            {
                Title = "Not Found",
                Detail = "Map canvas data not found."
            });
    }
    #endregion
}
