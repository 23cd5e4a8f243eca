/*
 * Registers a Mapster map from the restriction request view model to Restriction, matching members
 * by name.
 */
using Kerberos.NET;
using Mapster;
using WelveLia.ViewModels.Restrictions;

namespace WelveLia.Mappings;

public class RestrictionProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<RestrictionRequestViewModel, Restriction>();
    }
}
