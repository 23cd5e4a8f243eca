/*
 * A request exposes a resource id as a string.
 */
namespace WelveLia.Domain.Common.Interfaces;

public interface IResourceRequest
{
    public string GetResourceId();
}
