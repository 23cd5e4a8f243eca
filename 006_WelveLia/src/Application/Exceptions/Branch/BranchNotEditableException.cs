using System;

namespace WelveLia.Application.Exceptions.Branch;

/// <summary>
/// Exception thrown when attempting to edit a branch without proper permissions
/// </summary>
public class BranchNotEditableException : BusinessException
{
    /// <summary>
    /// Gets the branch ID
    /// </summary>
    public Guid? BranchId { get; }

    /// <summary>
    /// Gets the reason why the branch is not editable
    /// </summary>
    public string Reason { get; }

    /// <summary>
    /// The default message states the rule: with approval enabled, only the latest draft branch is
    /// editable.
    /// </summary>
    public BranchNotEditableException()
        : base("This branch cannot be edited. Only the latest draft branch can be edited when approval is enabled.")
    {
    }

    public BranchNotEditableException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// BranchId and Reason are set only here. The other constructors leave them null.
    /// </summary>
    public BranchNotEditableException(Guid branchId, string reason)
        : base($"Branch {branchId} cannot be edited: {reason}")
    {
        BranchId = branchId;
        Reason = reason;
    }
}
