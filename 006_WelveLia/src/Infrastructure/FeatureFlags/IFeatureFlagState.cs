/*
 * Exposes the names of the currently enabled features as a read-only list.
 */
namespace WelveLia.Infrastructure.FeatureFlags;

public interface IFeatureFlagState
{
    IReadOnlyList<string> GetEnabledFeatures();
}
