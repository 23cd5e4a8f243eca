using Mapster;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.DTOs.Core.Identity.UserConnector;
using WelveLia.Mappings;
using Xunit;

namespace WelveLia.Tests.Server;

public class UserConnectorMappingTests
{
    [Fact]
    public void LdapSetting_ToDto_CarriesScheduleAsCronSettings()
    {
        var config = new TypeAdapterConfig();
        config.Apply(new UserConnectorProfile(), new UserConnectorLoadSchedulerProfile());
        var connector = new UserConnector { Id = 3, Name = "corp", IsEnabled = true };
        connector.LoadScheduler = new UserConnectorLoadScheduler { IsEnabled = true, Expression = "0 3 * * *", TimeZone = "UTC", UserConnector = connector };
        var setting = new LdapUserConnectorSetting { Id = 5, Connector = connector, Server = "ldap.local", Port = 389, Query = "(objectClass=user)" };

        var dto = setting.Adapt<LdapUserConnectorDTO>(config);

        Assert.Equal("ldap.local", dto.Server);
        Assert.Equal("corp", dto.Connector.Name);
        Assert.Equal(new CronSettingsDTO(true, "0 3 * * *", "UTC"), dto.CronSettings);

        connector.LoadScheduler = null;
        Assert.Null(setting.Adapt<LdapUserConnectorDTO>(config).CronSettings);
    }
}
