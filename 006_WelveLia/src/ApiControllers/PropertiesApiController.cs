/*
 * Exposes one read endpoint that returns cascade attribute values for the blocks of a map. Callers
 * must be authorized, pass the blocked-token check and the licence check, and hold Reader access
 * on the map id from the route. Because the action name embeds "{mapId}", the route becomes
 * api/v0/properties/{mapId}/cascade-values.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using WelveLia.InputModels;
using WelveLia.Infrastructure.Auth.ActionFilters;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.Services.Interfaces;
using WelveLia.Services.ProcessModeling.Map.Cascade;
using WelveLia.Shared.Enums;
using WelveLia.UserAuth;

namespace WelveLia.ApiControllers;

[ApiController]
[Tags("Properties API")]
[Route("api/v0/properties/[action]")]
[Authorize]
[CheckBlockedTokens]
public class PropertiesApiController : ControllerBase
{
    /// <summary>
    /// Получение каскадных значений атрибутов для блоков
    /// </summary>
    [HttpGet]
    [ActionName("{mapId}/cascade-values")]
    [BaseLicensedResource]
    [ResourceAccess(AccessRuleResourceType.Map, AccessRole.Reader)]
    public async Task<IReadOnlyCollection<CascadePropertyValue>> GetCascadePropertyValues(
        [FromRoute][ResourceId] Guid mapId,
        [FromServices] ICascadePropertyResolver cascadeResolver,
        [FromServices] ISystemStaticRulesService staticRulesService,
        CancellationToken cancellationToken,
        [FromQuery] TreeType treeType = TreeType.StructuralTree)
    {
        // When cascading is disabled by the static rules, the response is an empty collection with
        // 200 and the resolver is never called.
        if (!staticRulesService.IsCascadeEnabled())
        {
            return [];
        }
        
        // The current principal is wrapped via new(User) for the resolver. The tree type falls
        // back to StructuralTree when the query omits it.
        IReadOnlyCollection<CascadePropertyValue> result = await cascadeResolver.GetCascadeValuesAsync(mapId, new(User), cancellationToken, treeType);

        return result;
    }
}
