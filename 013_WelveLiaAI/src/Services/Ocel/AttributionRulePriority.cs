namespace WelveLia.AI.Services.Ocel;

/// <summary>
/// Priority slots of attribution rules.
/// </summary>
public enum AttributionRulePriority
{
    /// <summary>Rule 1: direct identifier match — slot 1.</summary>
    DirectId = 1,

    /// <summary>Rule 2: case hierarchy — slot 2.</summary>
    Hierarchy = 2,

    /// <summary>Rule 3: temporal proximity — slot 3.</summary>
    TemporalProximity = 3,

    /// <summary>Unattributed; numeric 99.</summary>
    Unattributed = 99
}
