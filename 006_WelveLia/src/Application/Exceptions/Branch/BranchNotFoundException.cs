using System;

namespace WelveLia.Application.Exceptions.Branch;

/// <summary>
/// Exception thrown when a branch is not found
/// </summary>
public class BranchNotFoundException : BusinessException
{
    /// <summary>
    /// The branch id appears only in the message and is not kept as a property.
    /// </summary>
    public BranchNotFoundException(Guid branchId)
        : base($"Branch with ID '{branchId}' not found.")
    {
    }
}
