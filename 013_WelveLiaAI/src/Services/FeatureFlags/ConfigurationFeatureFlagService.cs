using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.FeatureFlags;

/// <summary>
/// Конфигурационный источник feature-флагов (appsettings <c>FeatureFlags:&lt;flag&gt;</c>).
/// </summary>
/// <remarks>
/// Семантика выражения флага:
/// секция отсутствует → выключен; <c>AllowAll</c> → включён; userId попал в список
/// <c>Users</c> → включён; иначе детерминированный проход по
/// <c>HashCode(flag, userId) %100 &lt; RolloutPercent</c> (HashCode рандомизирован per-процесс —
/// rollout стабилен лишь в пределах одного процесса); без userId
/// только <c>AllowAll</c>/<c>Users</c>.
/// </remarks>
public sealed class ConfigurationFeatureFlagService : IFeatureFlagService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<ConfigurationFeatureFlagService> _logger;

    public ConfigurationFeatureFlagService(IConfiguration configuration, ILogger<ConfigurationFeatureFlagService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    public Task<bool> IsEnabledAsync(string flag, Guid? userId = null, CancellationToken ct = default)
    {
        var section = _configuration.GetSection($"FeatureFlags:{flag}");
        // A missing section disables the flag, and this is logged only at Debug level.
        if (!section.Exists())
        {
            _logger.LogDebug("Feature flag {Flag} not configured — defaulting to disabled", flag);
            return Task.FromResult(false);
        }

        if (section.GetValue<bool>("AllowAll"))
            return Task.FromResult(true);

        if (userId.HasValue)
        {
            // Entries are compared as strings against Guid.ToString(), the hyphenated "D" form.
            // Case is ignored, but entries written with braces or without hyphens never match.
            var allowedUsers = section.GetSection("Users").Get<string[]>() ?? [];
            if (allowedUsers.Contains(userId.Value.ToString(), StringComparer.OrdinalIgnoreCase))
                return Task.FromResult(true);
        }

        var rollout = section.GetValue<int>("RolloutPercent");
        if (rollout <= 0)
            return Task.FromResult(false);
        // This is checked before the userId test, so 100 or more enables the flag even for calls
        // without a user.
        if (rollout >= 100)
            return Task.FromResult(true);
        if (!userId.HasValue)
            return Task.FromResult(false);

        // The cast to uint keeps negative hashes in range: a hash of -7 becomes 4294967289, which
        // is bucket 89. With RolloutPercent 30, buckets 0–29 pass.
        var bucket = (uint)HashCode.Combine(flag, userId.Value) % 100;
        return Task.FromResult(bucket < (uint)rollout);
    }
}
