/*
 * Admin-only endpoints that describe configurable resources: the list of resource types, the
 * resources of a given type, the attributes available for users, and option and modifier data.
 * Every action first checks `User.IsAdmin()`. Denied requests get one of two outcomes: three
 * actions reply directly with a 403 JSON `ErrorResponse`, and the two typed actions throw
 * `AccessDeniedException` instead. Resource lists come from different sources depending on the
 * type: the `DynamicTables` and `PropertyTemplates` tables, or the structural tree from
 * `TreeQueryService`. Option and modifier data is delegated to `IResourceService`.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Domain.Common.Enums;
using Microsoft.EntityFrameworkCore;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Shared;
using WelveLia.UserAuth;
using WelveLia.ViewModels.Resources;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Application.DTOs.Core.Resources.Resources;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.Application.Interfaces.Core.Security;
using Option = WelveLia.DTOs.Core.Resources.Option;

namespace WelveLia.ApiControllers;

[Route("api/v0/resources/[action]")]
[ApiController]
[Authorize]
[BaseLicensedResource]
[Tags("Resources API")]
public class ResourcesApiController : ControllerBase
{
    private readonly PSDatabaseContext _db;
    private readonly IStringLocalizer<SharedResource> _localizerShared;
    private readonly TreeQueryService _treeQueryService;
    private readonly IResourceService _resourceService;
    private readonly UserManager<ApplicationUser> _userManager;

    public ResourcesApiController(PSDatabaseContext db, UserManager<ApplicationUser> userManager,
        IStringLocalizer<SharedResource> localizerShared, IResourceService resourceService,
        TreeQueryService treeQueryService)
    {
        _db = db;
        _userManager = userManager;
        _localizerShared = localizerShared;
        _resourceService = resourceService;
        _treeQueryService = treeQueryService;
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [HttpGet]
    [ActionName("get-types")]
    public ActionResult GetTypes()
    {
        // A denied caller gets status 403 with a JSON body. The status is set on `Response` before
        // the `JsonResult` is returned.
        if (!User.IsAdmin())
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
        }
        // Produces one `{ Id, Value }` pair per `ResourceType` member. Format "G" gives the member
        // name, so `Id` carries the enum value and `Value` its name.
        var resourceTypes = Enum.GetValues(typeof(ResourceType))
            .Cast<ResourceType>()
            .Select(s => new { Id = s, Value = s.ToString("G") });

        return Ok(resourceTypes);
    }

    [HttpGet("{id:int}")]
    [ActionName("get-resources")]
    public async Task<ActionResult> GetResourcesByType([FromRoute] int id)
    {
        if (!User.IsAdmin())
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
        }

        // The route integer is cast without validation. Any number that matches no handled member,
        // including undefined ones, falls to `default` and returns an empty list rather than an
        // error.
        switch ((ResourceType)id)
        {
            case ResourceType.Directory:
            {
                // Directory resources are the dynamic tables, sorted by name. `Value` is the id
                // converted to a string so that every branch returns the same `{ Title, Value }`
                // shape.
                var dynamicTables = await _db.DynamicTables.OrderBy(o => o.Name)
                    .Select(s => new { Title = s.Name, Value = s.Id.ToString() })
                    .ToListAsync();
                return Ok(dynamicTables);
            }
            case ResourceType.PropertyTemplate:
            {
                // Property templates are sorted by `Name` but titled with `DisplayName`, so the
                // displayed order may not look alphabetical.
                var models = await _db.PropertyTemplates.OrderBy(o => o.Name).Select(s =>
                    new
                        { Title = s.DisplayName, Value = s.Id.ToString() }).ToListAsync();
                return Ok(models);
            }
            case ResourceType.Oss:
            {
                // The structural tree is built for the current principal and is not tied to the
                // request's cancellation.
                var data = await _treeQueryService.GetSimpleTreeAsync(TreeType.StructuralTree, new UserDto(User), CancellationToken.None);
                // `ParentValue` lets the client rebuild the hierarchy. `DistinctBy` keeps only the
                // first node for each id, so a node that appears more than once in the tree is
                // sent once.
                return Ok(data.Select(x => new { Title = x.Title, Value = x.Id, ParentValue = x.ParentId }).DistinctBy(x => x.Value));
            }
            default:
                return Ok(new List<object>());
        }
    }

    [HttpGet]
    [ActionName("get-attributes")]
    public IActionResult GetAttributesByType(string type)
    {
        if (!User.IsAdmin())
        {
            Response.StatusCode = StatusCodes.Status403Forbidden;
            return new JsonResult(new ErrorResponse(_localizerShared["AccessDenied"].ToString()));
        }
        // The comparison is case-insensitive, so "User" and "USER" both match. Any other type
        // returns 204 with no body.
        if (type.ToLower() != "user")
            return NoContent();
        var attributes = new[]
        {
            new { Attribute = "UserRole", Type = "string" },
            new { Attribute = "UserGroup", Type = "string" },
            new { Attribute = "UserName", Type = "string" }
        };
        return Ok(attributes);
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [HttpPost]
    [ActionName("get-options")]
    public async Task<IReadOnlyCollection<ResourceAttribute>> Options(Option option)
    {
        if (!User.IsAdmin())
        {
            // This action throws instead of returning a 403 result, because its return type is the
            // attribute collection itself.
            throw new AccessDeniedException(_localizerShared["AccessDenied"]);
        }

        return await _resourceService.GetResourceAttribute(option);
    }

    [ProducesResponseType(StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ErrorResponse), StatusCodes.Status403Forbidden)]
    [HttpGet]
    [ActionName("modifiers")]
    public IReadOnlyCollection<ModifiersViewModel> GetModifiersForResources(int? resourceType = null)
    {
        if (!User.IsAdmin())
        {
            throw new AccessDeniedException(_localizerShared["AccessDenied"]);
        }
        // The service returns a dictionary keyed by resource type number, whose values become
        // `ModifiersString`. A null `resourceType` is passed through unchanged.
        var dictionary = _resourceService.GetModifiersForResources(resourceType);
        // `ContainResources` is true only for keys 1, 2 or 3. Every other key gets false.
        var havingResources = new List<int> { 1, 3, 2 };
        return dictionary.Select(item => new ModifiersViewModel
        {
            ResourceType = item.Key,
            ModifiersString = item.Value,
            ContainResources = havingResources.Contains(item.Key)
        }).ToList();
    }

    private JsonResult ErrorResponse(string message, int status)
    {
        return new JsonResult(new ErrorResponse(message)) { StatusCode = status };
    }
}
