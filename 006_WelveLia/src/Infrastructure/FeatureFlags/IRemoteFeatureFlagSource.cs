/*
 * Supplies feature-flag overrides as pairs of feature name and enabled state.
 */
namespace WelveLia.Infrastructure.FeatureFlags;

public interface IRemoteFeatureFlagSource
{
    IReadOnlyDictionary<string, bool> GetOverrides();
}
