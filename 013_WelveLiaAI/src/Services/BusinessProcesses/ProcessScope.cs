using WelveLia.AI.Models.Ocel;

namespace WelveLia.AI.Services.BusinessProcesses;

/// <summary>Immutable, loader-materialized case scope for mining readers.</summary>
/// <param name="CaseObjectType">The object type materialized as trace cases.</param>
/// <param name="IsDefaultLens">True for the default and classic Order modes.</param>
/// <param name="InScopeActivities">View-specific activity filter; not a mining boundary.</param>
public sealed record ProcessScope(string CaseObjectType, bool IsDefaultLens, IReadOnlySet<string> InScopeActivities)
{
    /// <summary>The default case object type used by classic mining.</summary>
    public const string DefaultCaseObjectType = "Case";

    /// <summary>The employee-centric case object type.</summary>
    public const string EmployeeObjectType = "Employee";

    /// <summary>Qualifier for a Case's owning Employee in employee-centric traces.</summary>
    public const string PerformerQualifier = "performer";

    /// <summary>The case object type that traces are materialized with.</summary>
    public string MaterializedCaseObjectType => DefaultCaseObjectType;

    /// <summary>The canonical classic lens state.</summary>
    public static ProcessScope ClassicDefault { get; } = new(
        DefaultCaseObjectType,
        true,
        new HashSet<string>());
}
