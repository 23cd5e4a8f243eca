/*
 * Declares two async checks of property template ids for a user: one returns the allowed ids as a
 * set, the other a list of PropertyReferenceStatus.
 */
using WelveLia.InputModels.RegulationTemplates;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Interfaces;

public interface IPropertyTemplateAccessResolver
{
    Task<HashSet<int>> ResolveAllowedAsync(
        IReadOnlyCollection<int> propertyTemplateIds,
        UserDto user,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PropertyReferenceStatus>> ResolveReferencesAsync(
        IReadOnlyCollection<int> propertyTemplateIds,
        UserDto user,
        CancellationToken cancellationToken = default);
}
