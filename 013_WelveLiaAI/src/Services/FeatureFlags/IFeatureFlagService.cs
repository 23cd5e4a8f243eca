namespace WelveLia.AI.Services.FeatureFlags;

/// <summary>
/// A misspelled flag name has no settings row, so it reads as on.
/// </summary>
public interface IFeatureFlagService
{
    /// <summary>True when <paramref name="flag"/> is on. Only the explicit
    /// value <c>"false"</c> means off — anything else is on, so a new flag
    /// can ship enabled before the settings row exists. When global it always
    /// consults the global value; otherwise it applies the <paramref name="userId"/>
    /// override first and falls back to the global value.</summary>
    Task<bool> IsEnabledAsync(string flag, Guid? userId = null, CancellationToken ct = default);
}
