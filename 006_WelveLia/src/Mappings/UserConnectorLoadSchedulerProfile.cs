/*
 * Mapster registration that maps cron settings between the DTO and the connector's load scheduler
 * entity.
 */
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.DTOs.Core.Identity.UserConnector;
using Mapster;

namespace WelveLia.Mappings;

public sealed class UserConnectorLoadSchedulerProfile : IRegister
{
	public void Register(TypeAdapterConfig config)
	{
		// Id is ignored so a DTO never overwrites the scheduler's key, and TwoWays also registers
		// the entity-to-DTO direction.
		config.NewConfig<CronSettingsDTO, UserConnectorLoadScheduler>()
			.Ignore(x => x.Id)
			.TwoWays();
	}
}
