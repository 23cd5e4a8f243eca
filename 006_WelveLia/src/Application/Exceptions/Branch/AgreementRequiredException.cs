using System;

namespace WelveLia.Application.Exceptions.Branch;

/// <summary>
/// Exception thrown when attempting to create draft variants without enabling agreement mode
/// </summary>
public class AgreementRequiredException : BusinessException
{
    /// <summary>
    /// Fixed message only. No constructor accepts custom text or an inner exception.
    /// </summary>
    public AgreementRequiredException()
        : base("Creating draft variants is only allowed when agreement mode is enabled.")
    {
    }
}
