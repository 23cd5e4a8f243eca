using WelveLia.Shared.Enums;

namespace WelveLia.Services.Interfaces.Core.Identity.Users;

/// <summary>One user's effective role on one resource; the role lapses at roleAccessExpiresAt when set.</summary>
public sealed record AccessEvaluationDto(string UserId, AccessRole EffectiveRole, DateTimeOffset? roleAccessExpiresAt);
