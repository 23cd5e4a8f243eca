/*
 * Carries one user search match: identifier, user name, display name and email.
 */
namespace WelveLia.ApiControllers.Identity.Dto;

public sealed record UserSearchResultItem(Guid UserId, string UserName, string DisplayName, string Email);
