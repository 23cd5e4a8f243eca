/*
 * Contract that builds the business process registry view for a request and a user, and lists the
 * property columns available to that user.
 */
using WelveLia.Services.BusinessProcessRegistry.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels;

namespace WelveLia.Services.BusinessProcessRegistry;

public interface IBusinessProcessRegistryService
{
    public Task<BpViewModel> GetRegistryAsync(BusinessProcessRegistryRequest request, UserDto user, CancellationToken ct = default);

    public Task<List<BpPropViewModel>> GetAvailableColumnsAsync(UserDto user, CancellationToken ct = default);
}
