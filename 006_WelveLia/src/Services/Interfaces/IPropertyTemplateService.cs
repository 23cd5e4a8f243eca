/*
 * Declares property template operations: create, read, update and delete by int id, listings
 * filtered for a user, lookups by level and notation element, create, update, order and delete for
 * template groups by Guid id, and a query of templates for a node type in a map. Create and delete
 * take the acting user id; create returns the new id and delete returns an int. Every call except
 * the matrix lookup accepts a cancellation token.
 */
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.DTOs.ProcessModeling.NodeTemplates;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;
using WelveLia.ViewModels.Notation;

namespace WelveLia.Services.Interfaces;

public interface IPropertyTemplateService : IScopedService
{
    Task<PropertyTemplateGetDto> GetById(int id, CancellationToken cancellationToken = default);
    Task<int> Create(PropertyTemplateRequest dataRequest, Guid userId, CancellationToken cancellationToken = default);
    Task Update(PropertyTemplateRequest dataRequest, CancellationToken cancellationToken = default);
    Task<int> Delete(int id, Guid userId, CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<PropertyTemplateDto>> GetAllWithAvailableFilter(UserDto user, bool includeSystem = false,
        CancellationToken cancellationToken = default);

    Task<List<PropertyTemplateViewModel>> GetByLevelAndNotationElement(int level, int notationElementId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns lists of PropertyTemplate entities, not DTOs, keyed by PropertyTemplateKeyDTO.
    /// </summary>
    Task<Dictionary<PropertyTemplateKeyDTO, List<PropertyTemplate>>> GetMatrixByLevelAndNotationElement();

    Task<List<PropertyTemplate>> GetAvailablePropertyTemplatesAsync(UserDto user,
        CancellationToken cancellationToken = default);

    Task<Guid> CreatePropertyTemplateGroup(PropertyTemplateGroupDto dto, CancellationToken cancellationToken = default);

    Task UpdatePropertyTemplateGroup(Guid id, PropertyTemplateGroupDto dto,
        CancellationToken cancellationToken = default);

    Task UpdatePropertyTemplateGroupsOrder(UserDto user, PropertyTemplateGroupUpdateOrderDto[] dtos, CancellationToken cancellationToken = default);

    /// <summary>
    /// The delete DTO is optional and defaults to null.
    /// </summary>
    Task DeletePropertyTemplateGroup(Guid id, PropertyTemplateGroupDeleteDto dto = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the map id and a nullable published version number along with notation, node type,
    /// level and tree type; its token has no default.
    /// </summary>
    Task<List<PropertyTemplateInfo>> GetPropertyTemplatesForNodeTypeAsync(
        string notationName,
        string nodeType,
        int level,
        TreeType treeType,
        Guid mapId,
        int? publishedVersionNumber,
        CancellationToken ct);
}
