/*
 * Lets a request object list the resource requests it involves, so auth action filters can read
 * them.
 */
using WelveLia.Domain.Common.Interfaces;

namespace WelveLia.Infrastructure.Auth.ActionFilters;

public interface IHasResourceRequests
{
    IEnumerable<IResourceRequest> GetResourceRequests();
}
