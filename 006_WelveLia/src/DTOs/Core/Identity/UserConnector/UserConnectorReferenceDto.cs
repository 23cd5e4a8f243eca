/*
 * Links a user id to one user connector's id and name.
 */
namespace WelveLia.DTOs.Core.Identity.UserConnector;

/// <summary>
/// Positional record, so equality compares all three values.
/// </summary>
public record class UserConnectorReferenceDto(string UserId, int IdUserConnector, string Name);
