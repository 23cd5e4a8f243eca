namespace WelveLia.DTOs.Core.Identity.UserGroup;

/// <summary>
/// Data transfer object for user connectors.
/// </summary>
/// <remarks>
/// <para>
/// This DTO represents an external system integration (like Active Directory) in a form optimized for 
/// client-server transmission and UI display. It separates the transport concern from the domain model.
/// </para>
/// </remarks>
public sealed record ConnectorDto
{
    /// <summary>
    /// Creates a ConnectorDto from a connector ID.
    /// </summary>
    /// <param name="id">The connector ID to populate in the DTO.</param>
    /// <returns>A new ConnectorDto instance with the specified ID.</returns>
    public static ConnectorDto FromId(int id) => new()
    {
        Id = id,
        Name = null,
        Type = default,
    };

    #region Public and private fields, properties, constructor

    /// <summary>
    /// The connector's unique identifier.
    /// </summary>
    public required int Id { get; init; }

    /// <summary>
    /// The connector's display name.
    /// </summary>
    public required string? Name { get; init; }

    /// <summary>
    /// The connector type.
    /// </summary>
    public required Domain.Core.Identity.Enums.UserConnectorType Type { get; init; }

    #endregion
}
