using Mapster;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.DTOs.Core.Identity.UserConnector;

namespace WelveLia.Mappings;

public sealed class UserConnectorProfile : IRegister
{
    /// <summary>
    /// The connector's schedule travels as CronSettings on the DTOs; towards the entity it is
    /// mapped on its own by the services.
    /// </summary>
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<LdapUserConnectorSetting, LdapUserConnectorDTO>()
            .Map(d => d.CronSettings, s => s.Connector.LoadScheduler);
    }
}
