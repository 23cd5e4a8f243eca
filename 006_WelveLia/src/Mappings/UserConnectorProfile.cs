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
        // A connector DTO's id is its connector's (as requests and routes name it), not its settings row's.
        config.NewConfig<LdapUserConnectorSetting, LdapUserConnectorDTO>()
            .Map(d => d.Id, s => s.Connector.Id)
            .Map(d => d.CronSettings, s => s.Connector.LoadScheduler);
        config.NewConfig<OpenIdUserConnectorSetting, OpenIdUserConnectorDTO>()
            .Map(d => d.Id, s => s.Connector.Id);
        // A request keeps the connection fields under Settings and the connector's own at its root.
        config.NewConfig<ViewModels.UserConnectors.InputUserConnectorViewModel, LdapUserConnectorDTO>()
            .MapWith(s => new LdapUserConnectorDTO(s.Id,
                new UserConnectorDTO(s.Id, s.Name, s.Description, s.IsEnabled, Enum.Parse<Domain.Core.Identity.Enums.UserConnectorType>(s.Type)),
                s.Settings.IsActiveDirectory, s.Settings.UseLazyLoad, s.Settings.Server, s.Settings.Port, s.Settings.User, s.Settings.Password,
                s.Settings.Domain, s.Settings.IsSsl, s.Settings.IsTls, s.Settings.ProtocolVersion, s.Settings.BindType, s.Settings.SearchBase,
                s.Settings.Query, s.Settings.Timeout, s.EntryAttributes)
            {
                CronSettings = s.CronSettings == null ? null : new CronSettingsDTO(s.CronSettings.IsEnabled, s.CronSettings.Expression, s.CronSettings.TimeZone)
            });
        config.NewConfig<ViewModels.UserConnectors.InputUserConnectorViewModel, OpenIdUserConnectorDTO>()
            .MapWith(s => new OpenIdUserConnectorDTO(s.Id,
                new UserConnectorDTO(s.Id, s.Name, s.Description, s.IsEnabled, Enum.Parse<Domain.Core.Identity.Enums.UserConnectorType>(s.Type)),
                s.Settings.Url, s.Settings.UseForceRedirect, s.Settings.ClientId, s.Settings.ClientSecret, s.Settings.ClaimsMapping));
        // And back: the connector's own fields at the root, the connection fields under Settings.
        config.NewConfig<LdapUserConnectorDTO, ViewModels.UserConnectors.LdapUserConnectorViewModel>()
            .Map(d => d.Name, s => s.Connector.Name)
            .Map(d => d.Description, s => s.Connector.Description)
            .Map(d => d.IsEnabled, s => s.Connector.IsEnabled)
            .Map(d => d.Type, s => s.Connector.Type.ToString())
            .Map(d => d.Settings, s => s);
    }
}
