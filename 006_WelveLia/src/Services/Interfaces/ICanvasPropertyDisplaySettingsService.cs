/*
 * Declares async, cancellable calls for reading every canvas property display setting and for
 * saving one setting from a save DTO.
 */
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces;

public interface ICanvasPropertyDisplaySettingsService : IScopedService
{
    Task<IReadOnlyCollection<CanvasPropertyDisplaySettingDto>> GetAll(CancellationToken cancellationToken = default);
    Task Save(CanvasPropertyDisplaySettingSaveDto dto, CancellationToken cancellationToken = default);
}
