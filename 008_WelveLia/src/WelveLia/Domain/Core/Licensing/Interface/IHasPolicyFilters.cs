/*
 * Switchable item that also carries a list of user policy filters.
 */
using WelveLia.Shared.Models;

namespace WelveLia.Domain.Core.Licensing.Interface
{
    public interface IHasPolicyFilters : ISwitchable
    {
        List<PolicyFilter> UserFilters { get; set; }
    }
}
