using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Services.AiWizard;

/// <summary>
/// Унифицированный фасад, инкапсулирующий пайплайн интеграции process maps.
/// Используется, в частности, AI ассистентом и кластеризацией.
/// </summary>
public interface IAiWizardIntegrationService
{
    /// <summary>
    /// Takes the acting user's id instead of a UserDto, unlike most services here.
    /// </summary>
    Task<IntegrateProcessMapsResponseDto> IntegrateProcessMapsAsync(
        IntegrateProcessMapsRequestDto request,
        Guid userId,
        CancellationToken ct = default);

    Task<CreateSpaceFromClusteringResponseDto> CreateSpaceFromClusteringAsync(
        CreateSpaceFromClusteringRequestDto request,
        Guid userId,
        CancellationToken ct = default);
}
