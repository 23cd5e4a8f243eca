/*
 * Declares notation element maintenance: batch updates that return an int, property template
 * binding for a user, saving and resetting styles, and a grouped catalog lookup by notation name
 * string.
 */
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.InputModels.NotationElements;
using WelveLia.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Notation;

namespace WelveLia.Services.Interfaces;

public interface INotationElementService : IScopedService
{
    Task<int> UpdateNotationElements(List<NotationElementUpdateRequest> notationElement);
    Task UpdatePropertyTemplatesBinding(UserDto user, PropertyTemplatesBindingDto[] dtos,
        CancellationToken cancellationToken = default);
    Task SaveNotationElementStyle(NotationElementStyles request);
    Task<IReadOnlyCollection<NotationCatalogByGroupGetModel>> GetCatalogByNotation(string natation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reset is keyed by a style Guid, not by an element id, and returns a StylesDTO.
    /// </summary>
    Task<StylesDTO> ResetElementStyle(Guid styleId, CancellationToken cancellationToken = default);
}
