using WelveLia.AI.Models.Maps;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.AI.Services;

/// <summary>Search over the maps the user may read (implemented in the server, 006).</summary>
public interface IMapSearchService
{
    Task<MapSearchResult> SearchAccessibleMapsAsync(MapSearchQuery query, UserDto user, CancellationToken cancellationToken = default);
}
