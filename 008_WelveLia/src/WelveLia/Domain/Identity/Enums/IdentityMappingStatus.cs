namespace WelveLia.Domain.Identity.Enums;

/// <summary>
/// Lifecycle status of a memory-identity row in mdm.IdentityMapping.
///
/// Transitions (enforced in service layer, NOT DB triggers):
///   Suggested -&gt; Confirmed  (user accepts a 1-to-3 suggested link)
///   Suggested -&gt; Rejected   (user dismisses a 1-to-3 suggested link, OR admin removes a previously-Confirmed link;
///                              in either case IsConfirmed=false and UnmappedReason = reason provided)
///   Suggested -&gt; Conflicted (2+ non-null postid share wid, OR 2+ non-null wid share postid)
///   Conflicted -&gt; Confirmed (admin direct confirmation -- bypasses resolved branch in UI)
///   Conflicted -&gt; Rejected  (admin rejects that claim with a reason)
///   Conflicted -&gt; Removed   (claim auto-detached by EmployeeIdentityService when it grants a higher-authority claim an auto-confirm; chain resolved per white-paper rules)
///   Suggested -&gt; Removed    (link is removed by EmployeeIdentityService because a Conflicted or other row supersedes it)
///   Conflicted -&gt; Suggested (removing one of two dangling conflict rows sets the other back to Suggested)
/// </summary>
public enum IdentityMappingStatus
{
    /// <summary>Fuzzy candidate pending user decision.</summary>
    Suggested = 1,

    /// <summary>User confirmed the link; trust propagates.</summary>
    Confirmed = 2,

    /// <summary>User or admin rejected the link; recorded in UnmappedReason.</summary>
    Rejected = 3,

    /// <summary>Multiple claims need admin resolution.</summary>
    Conflicted = 4,

    /// <summary>Grant-equivalent auto-detached by the service after an unconflicted higher-authority grant; never surfaced to users or admins.</summary>
    Removed = 5,

    /// <summary>Matched automatically with high confidence; active like Confirmed.</summary>
    AutoMatched = 6,

    /// <summary>Folded into another identity; stays active.</summary>
    Merged = 7,

    /// <summary>Same as <see cref="Suggested"/>.</summary>
    Proposed = Suggested,

    /// <summary>Same as <see cref="Conflicted"/>.</summary>
    Conflict = Conflicted,
}
