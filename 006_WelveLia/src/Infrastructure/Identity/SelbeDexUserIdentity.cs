using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.Domain.Core.Identity.Enums;

namespace WelveLia.Infrastructure.Identity;

/// <summary>
/// Outcome of a credential check: whether it passed, the user it found and how it was checked.
/// </summary>
public class SelbeDexUserIdentity
{
    public bool IsAuth { get; set; }
    public ApplicationUser? User { get; set; }
    public AuthenticationType AuthenticationType { get; set; }
}
