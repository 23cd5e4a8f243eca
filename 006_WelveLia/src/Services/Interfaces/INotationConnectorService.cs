/*
 * Declares style changes for a notation connector by Guid id: updating from a style DTO, and
 * resetting, which returns a style DTO.
 */
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;

namespace WelveLia.Services.Interfaces;

public interface INotationConnectorService : IScopedService
{
    Task UpdateStyles(Guid connectorId, NotationConnectorStyleDto dto, CancellationToken cancellationToken = default);
    Task<NotationConnectorStyleDto> ResetStyles(Guid connectorId, CancellationToken cancellationToken = default);
}
