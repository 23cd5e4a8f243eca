using WelveLia.AI.Models.Intelligence;
using WelveLia.AI.Models.Ocel;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Intelligence;

/// <summary>
/// Scope envelope for case search / detail / replay: mining-filter vocabulary.
/// Carries the activity scope (<see cref="IncludeActivities"/>, <see cref="ExcludeActivities"/>),
/// the attribute filter chain (<see cref="AttributeChain"/>), the period mode
/// (<see cref="Mode"/>) and the case / variant include and exclude sets.
/// </summary>
public sealed record ReplayFilterScope(
    IReadOnlySet<string>? IncludeActivities,
    IReadOnlySet<string>? ExcludeActivities,
    EventAttributeFilterChain? AttributeChain,
    PeriodScopeMode Mode,
    IReadOnlySet<string>? ExcludeCaseIds = null,
    IReadOnlySet<string>? IncludeVariants = null,
    IReadOnlySet<string>? ExcludeVariants = null,
    IReadOnlySet<string>? IncludeCases = null,
    IReadOnlySet<string>? ExcludeCases = null)
{
    /// <summary>
    /// All filters are null and the mode is Stable, so IsActive is false for this value.
    /// </summary>
    public static readonly ReplayFilterScope None = new(null, null, null, PeriodScopeMode.Stable);

    /// <summary>
    /// Activity sets and the attribute chain make the scope active once non-null, even when empty,
    /// but case and variant sets count only with at least one entry. Any period mode other than
    /// Stable also makes it active.
    /// </summary>
    public bool IsActive => IncludeActivities is not null
        || ExcludeActivities is not null
        || AttributeChain is not null
        || Mode != PeriodScopeMode.Stable
        || ExcludeCaseIds is { Count: > 0 } || IncludeVariants is { Count: > 0 }
        || ExcludeVariants is { Count: > 0 } || IncludeCases is { Count: > 0 }
        || ExcludeCases is { Count: > 0 };
}

public sealed record CaseSearchResult(bool Accepted, string Reason, IReadOnlyList<string> CaseIds);

public sealed record CaseDetailResult(bool Accepted, string Reason, CaseDetailDto? Detail);

public sealed record ReplayStartResult(bool Accepted, string Reason);

public sealed record ReplayCollectResult(
    bool Accepted,
    string Reason,
    IReadOnlyList<ReplayTickPayload> Ticks);
