namespace WelveLia.AI.Services.People;

/// <summary>
/// Which relation the people graph measures between its nodes.
/// </summary>
public enum GraphMetric
{
    Handover,
    WorkingTogether,
    Sod,
    /// <summary>Asked for by the business-process people graph; SocialNetworkOptions computes nothing for it yet.</summary>
    Subcontracting
}
