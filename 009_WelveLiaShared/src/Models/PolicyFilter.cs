namespace WelveLia.Shared.Models;

/// <summary>
/// A filter of a policy (users, groups, roles, recorders); its conditions are added by this part's owner.
/// </summary>
public class PolicyFilter;
