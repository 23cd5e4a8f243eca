/*
 * Merges local defaults with remote overrides into the list of enabled feature names, and a remote
 * value wins over the local one for the same key. Options are read through CurrentValue on each
 * call, so reloaded configuration applies at once.
 */
using Microsoft.Extensions.Options;
using WelveLia.Common;

namespace WelveLia.Infrastructure.FeatureFlags;

public sealed class FeatureFlagState : IFeatureFlagState
{
    private readonly IRemoteFeatureFlagSource _remote;
    private readonly IOptionsMonitor<FeatureFlagsOptions> _options;

    public FeatureFlagState(
        IRemoteFeatureFlagSource remote,
        IOptionsMonitor<FeatureFlagsOptions> options)
    {
        _remote = remote;
        _options = options;
    }

    public IReadOnlyList<string> GetEnabledFeatures()
    {
        var set = new HashSet<string>(StringComparer.Ordinal);

        // 1. Локальные значения по умолчанию
        var local = _options.CurrentValue;
        if (local.ObjectRepository) set.Add("object_repository");
        if (local.ProcessMiningModule) set.Add("process_mining_module");

        // 2. Накладываем удалённые
        var overrides = _remote.GetOverrides();
        if (overrides != null)
        {
            // Example: local turns on object_repository and remote sends object_repository=false,
            // so the name is removed from the result.
            foreach (var (key, isOn) in overrides)
            {
                if (isOn) set.Add(key);
                else set.Remove(key);
            }
        }

        return set.ToArray();
    }
}
