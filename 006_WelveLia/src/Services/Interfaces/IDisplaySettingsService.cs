using System.Linq.Expressions;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.DTOs.ProcessModeling.Properties;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.Map;

namespace WelveLia.Services.Interfaces;

/// <summary>
/// Level, notation, notation element and connector lookups take no user. Property templates, node
/// templates, template groups and a notation with its elements are read for a given user.
/// </summary>
public interface IDisplaySettingsService : IScopedService
{
    /// <summary>
    ///     Returns all display settings as a viewmodel
    /// </summary>
    /// <returns>
    ///     View model containing all the data
    /// </returns>
    Task<DisplaySettingsViewModel> GetAllEntities(UserDto user, CancellationToken cancellationToken = default);

    /// <summary>
    ///     Returns a dictionary of all property templates that are enabled for an user.
    ///     It is a key-value pair with a key as a property template id and a value a property template dto object
    /// </summary>
    /// <returns>
    ///     A dictionary of property templates with a key as a property template id
    ///     and a value a property template dto object
    /// </returns>
    Task<Dictionary<int, PropertyTemplateFullDto>> GetAvailableProperties(UserDto user,
        CancellationToken cancellationToken = default);

    Task<Dictionary<int, LevelDTO>> GetAllLevels(CancellationToken cancellationToken = default);
    Task<IReadOnlyCollection<LevelItemDto>> GetAllLevelItems(CancellationToken cancellationToken = default);

    /// <summary>
    ///     Returns a dictionary of all available notations.
    ///     It is a key-value pair with a key being a notation id and a value being a notations dto object.
    /// </summary>
    Task<Dictionary<int, NotationDTO>> GetAvailableNotations(CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<NotationItemDto>> GetAvailableNotationItems(CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a single notation id, while the other notation lookups return every available
    /// notation.
    /// </summary>
    Task<NotationWithElementsDto> GetNotationWithElements(int notationId, UserDto user, CancellationToken cancellationToken = default);

    Task<Dictionary<int, NotationElementDTO>> GetAllNotationElements(CancellationToken cancellationToken = default);

    /// <summary>
    /// The cancellation token has no default here because an optional filter must come after it.
    /// Omitting the filter passes null.
    /// </summary>
    Task<Dictionary<int, NotationElementDTO>> GetNotationElements(CancellationToken cancellationToken,
        Expression<Func<NotationElement, bool>> filter = null);

    /// <summary>
    ///     Returns a dictionary of all node templates that are enabled for an user.
    ///     It is a key-value pair with a key as a node template id and a value a node template dto object.
    /// </summary>
    /// <returns>
    ///     A dictionary of node templates with a key being a node template id.
    /// </returns>
    Task<Dictionary<int, NodeTemplateDTO>> GetAvailableNodeTemplates(UserDto user, CancellationToken cancellationToken = default);

    /// <summary>
    /// The group id is a Guid, while property template ids elsewhere here are ints.
    /// </summary>
    Task<IReadOnlyCollection<IdTitleDto<int>>> GetPropertyTemplateGroupUsages(Guid groupId,
        CancellationToken cancellationToken = default);

    /// <summary>
    ///     Returns all available property template groups.
    /// </summary>
    /// <returns>
    ///     A collection of property template groups.
    /// </returns>
    Task<IReadOnlyCollection<PropertyTemplateGroupGetDto>> GetAvailablePropertyTemplateGroups(UserDto user,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyCollection<NotationConnectorDto>> GetAllNotationConnectors(CancellationToken cancellationToken = default);

    /// <summary>
    /// Same parameter order as GetNotationElements: the token is required so the predicate can stay
    /// optional and default to null.
    /// </summary>
    Task<IReadOnlyCollection<NotationConnectorDto>> GetNotationConnectors(CancellationToken cancellationToken,
        Expression<Func<NotationConnector, bool>> predicate = null);
}
