/*
 * Exposes fixed configuration to callers through ISystemStaticRulesService: lists of notations,
 * property features and a notation feature, default directories from a shared constants helper,
 * and a rules object. The rules object combines two literal numbers, the allowed file extensions
 * limit and the currently enabled features.
 */
using WelveLia.Infrastructure.FeatureFlags;
using WelveLia.Services.Interfaces;
using WelveLia.ViewModels;
using WelveLia.Shared.Constants;
using static WelveLia.Common.LimitsConstants;

namespace WelveLia.Services;

public class EnterpriseStaticRulesService : ISystemStaticRulesService
{
    private readonly IFeatureFlagState _featureFlagState;
    public EnterpriseStaticRulesService(IFeatureFlagState featureFlagState)
    {
        _featureFlagState = featureFlagState;
    }
    /// <summary>
    /// One static array shared by every instance and every call, returned as is by
    /// GetPropertyFeatures.
    /// </summary>
    private static readonly string[] PropertyFeatures =
    [
        "cascade",
        "inheritance",
        "link",
    ];
    public SystemStaticRulesDto Get()
    {
        return new SystemStaticRulesDto(104857600u,
            Limits.ALLOWED_FILE_EXTENSIONS,
            30u,
            GetFeatures());
    }

    /// <summary>
    /// A new list is built on each call.
    /// </summary>
    public IReadOnlyList<string> GetNotations()
    {
        return [
            "workflow",
            "bpmn",
            "epc",
            "vad",
            "archimate",
            "dfd",
            "uml_component",
            "uml_deployment",
            "c4"
        ];
    }
    public IReadOnlyList<string> GetDefaultDirectories()
    {
        return DynamicTableConstants.GetDefaultDirectories();
    }

    public IReadOnlyList<string> GetPropertyFeatures()
    {
        return PropertyFeatures;
    }

    public IReadOnlyList<string> GetNotationsFeature() => ["rule"];

    /// <summary>
    /// Nothing is cached, so both this and Get reflect the flag state at the moment of the call.
    /// </summary>
    public IReadOnlyList<string> GetFeatures() => _featureFlagState.GetEnabledFeatures();
}
