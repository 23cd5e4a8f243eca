/*
 * Registers Mapster mappings between the external link entity and its short and full view models.
 */
using Mapster;
using WelveLia.Domain.Core.ExternalLinks;
using WelveLia.ViewModels.ExternalLinks;

namespace WelveLia.Mappings;

public class ExternalLinksProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // TwoWays also maps each view model back onto the entity.
        config.NewConfig<ExternalLink, ExternalLinkShortViewModel>().TwoWays();
        config.NewConfig<ExternalLink, ExternalLinkViewModel>().TwoWays();
    }
}
