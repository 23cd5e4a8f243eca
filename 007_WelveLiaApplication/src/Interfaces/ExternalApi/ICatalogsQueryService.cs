/*
 * Declares one catalog listing call for the V1 external API DTOs, taking the request and the
 * calling user.
 */
using WelveLia.Application.DTOs.ExternalApi.V1;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.ExternalApi;

public interface ICatalogsQueryService
{
    Task<CatalogListResponse> GetCatalogsAsync(CatalogListRequest request, UserDto user, CancellationToken cancellationToken);
}
