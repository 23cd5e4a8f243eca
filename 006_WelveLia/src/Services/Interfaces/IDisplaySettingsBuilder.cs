/*
 * Declares one async, cancellable call that builds an OptimizedDisplaySettingsDto for a given
 * user.
 */
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Interfaces;

public interface IDisplaySettingsBuilder : IScopedService
{
    Task<OptimizedDisplaySettingsDto> BuildAsync(UserDto user, CancellationToken cancellationToken = default);
}
