/*
 * Describes a personal access token: its owner, creator, lifetime and status, all required at
 * initialization and immutable afterward.
 */
using WelveLia.Domain.Core.Identity.Enums;

namespace WelveLia.DTOs.Core.Identity;

public record PersonalAccessTokenDto
{
    public required string UserId { get; init; }

    public required DateTime CreationDate { get; init; }

    public required DateTime ExpirationDate { get; init; }

    public required string CreatorId { get; init; }

    public required string CreatorName { get; init; }

    public required PersonalAccessTokenStatus Status { get; init; }
}
