using System;

namespace WelveLia.Application.Exceptions.Branch;

/// <summary>
/// Exception thrown when attempting to create a variant outside the allowed approval state
/// </summary>
public class VariantCreationNotAllowedException : BusinessException
{
    /// <summary>
    /// The message names the approval state 'InEditing' literally, so it must match that state's
    /// name.
    /// </summary>
    public VariantCreationNotAllowedException()
        : base("Creating draft variants is only allowed when the approval process is in 'InEditing' state.")
    {
    }
}
