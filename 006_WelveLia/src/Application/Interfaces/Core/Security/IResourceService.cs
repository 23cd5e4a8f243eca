/*
 * Legacy contract, marked obsolete as a whole, for reading resource attributes for an option and
 * for getting integer-keyed modifier names for a resource type.
 */
using WelveLia.Application.DTOs.Core.Resources.Resources;
using WelveLia.DTOs.Core.Resources;

namespace WelveLia.Application.Interfaces.Core.Security;

[Obsolete("Вся необходимая логика должна быть перенесена и актуализирована в 'IResourceAccessesService'")]
public interface IResourceService
{
    Task<ResourceAttribute[]> GetResourceAttribute(Option option, CancellationToken cancellationToken = default);

    [Obsolete]
    Dictionary<int, string> GetModifiersForResources(int? resourceType);
}
