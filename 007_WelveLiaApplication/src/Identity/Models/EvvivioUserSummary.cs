/*
 * Immutable user record with id, user name, display name and email.
 */
namespace WelveLia.Application.Identity.Models;

public sealed record EvvivioUserSummary(
    Guid UserId,
    string UserName,
    string DisplayName,
    string Email);
