using WelveLia.Shared.Interfaces;

namespace WelveLia.DTOs.Core.Identity.UserGroup;

/// <summary>
/// Data transfer object for user groups.
/// </summary>
/// <remarks>
/// <para>
/// This DTO represents a user group in a form optimized for client-server transmission and UI display.
/// It separates the transport concern from the domain model.
/// </para>
/// </remarks>
public sealed record UserGroupDto : IUserGroup
{
    #region Public and private fields, properties, constructor

    /// <summary>
    /// The user group's unique identifier.
    /// </summary>
    public required int Id { get; init; }

    /// <summary>
    /// The user group's name.
    /// </summary>
    public string? Name { get; init; }
    
    /// <summary>
    /// The user group's description.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// The Active Directory SID for user group Active Directory synchronization.
    /// </summary>
    public string? ActiveDirectorySid { get; init; }

    /// <summary>
    /// Indicates if the user group has no data specified.
    /// </summary>
    public bool IsEmpty =>
            Id <= 0 &&
            Connectors is null or [] &&
            string.IsNullOrEmpty(Name) &&
            string.IsNullOrEmpty(Description) &&
            string.IsNullOrEmpty(ActiveDirectorySid);

    /// <summary>
    /// The user connectors associated with this user group.
    /// </summary>
    public List<ConnectorDto>? Connectors { get; set; } = [];

    /// <summary>
    /// Connector type, based on connectors.
    /// </summary>
    public Domain.Common.Enums.ConnectorType ConnectorType =>
        Connectors?.FirstOrDefault()?.Type switch
        {
            Domain.Core.Identity.Enums.UserConnectorType.Ldap => Domain.Common.Enums.ConnectorType.Ldap,
            Domain.Core.Identity.Enums.UserConnectorType.OpenId => Domain.Common.Enums.ConnectorType.OpenId,
            _ => Domain.Common.Enums.ConnectorType.LocalGroup,
        };

    #endregion
}
