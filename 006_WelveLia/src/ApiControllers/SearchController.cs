/*
 * A single POST endpoint that forwards the search text to `ISearchService` and returns its result
 * as JSON. It is open to any authenticated caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces;
using WelveLia.UserAuth;

namespace WelveLia.ApiControllers;

[ApiController]
[Authorize]
[BaseLicensedResource]
[Tags("Search API")]
[Route("api/v0/[controller]")]
[Produces("application/json")]
public class SearchController : ControllerBase
{
    private readonly ISearchService _searchService;

    public SearchController(ISearchService searchService)
    {
        _searchService = searchService;
    }

    [HttpPost("get-search-results")]
    public async Task<IActionResult> GetSearchResults(SearchRequest request)
    {
        // There is no admin check here. Instead the caller's admin status is passed to the service
        // together with the search text.
        var result = await _searchService.GetSearchResults(request.Search, User.IsAdmin());

        return Ok(result);
    }
}
