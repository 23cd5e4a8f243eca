/*
 * Contract that asynchronously turns a map-mapping suggestion request into a response DTO.
 */
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Services.AiWizard;

public interface IAutoMapSuggestionService
{
    Task<SuggestMapMappingsResponseDto> SuggestMappingsAsync(
        SuggestMapMappingsRequestDto request,
        CancellationToken cancellationToken = default);
}
