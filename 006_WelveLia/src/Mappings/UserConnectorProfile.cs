using Mapster;
using WelveLia.Domain.Core.Identity.Enitities;
using WelveLia.DTOs.Core.Identity.UserConnector;

namespace WelveLia.Mappings;

public sealed class UserConnectorProfile : IRegister
{
}
