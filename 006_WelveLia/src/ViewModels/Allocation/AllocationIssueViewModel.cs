namespace WelveLia.ViewModels.Allocation;

/// <summary>
/// Codes start at 1, so a default of 0 is not a defined issue code.
/// </summary>
public enum AllocationIssueCode
{
    /// <summary>
    /// There are no defined FTEs
    /// </summary>
    FteNotSet = 1,

    /// <summary>
    /// Differs from the sum of the child nodes' FTEs
    /// </summary>
    FteChildrenMismatch = 2,

    /// <summary>
    /// Employee TotalLoad > 100%
    /// </summary>
    TotalLoadExceeds100 = 3,

    /// <summary>
    /// Unit is out of FTE limits
    /// </summary>
    FteExceedsAvailable = 4
}

/// <summary>
/// Starts at 1, so a default of 0 is neither Critical nor Warning.
/// </summary>
public enum AllocationIssueType
{
    /// <summary>
    /// Critical errors.
    /// </summary>
    Critical = 1,

    /// <summary>
    /// Warnings that do not require immediate action.
    /// </summary>
    Warning = 2
}
