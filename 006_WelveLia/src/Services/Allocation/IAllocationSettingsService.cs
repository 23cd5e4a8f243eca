/*
 * Scoped contract that reads the allocation settings, falling back to a default, and updates them
 * from a DTO.
 */
using WelveLia.Common.Interfaces;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation;

public interface IAllocationSettingsService : IScopedService
{
    Task<AllocationSettingsDto> GetSettingsOrDefault(CancellationToken cancellationToken = default);

    Task UpdateSettings(AllocationSettingsDto dto, CancellationToken cancellationToken = default);
}
