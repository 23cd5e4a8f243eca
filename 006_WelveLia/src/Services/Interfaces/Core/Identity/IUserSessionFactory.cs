/*
 * Scoped factory that builds a user session from a stored user token.
 */
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Core.Identity.Enitities;

namespace WelveLia.Services.Interfaces.Core.Identity;

public interface IUserSessionFactory : IScopedService
{
    UserSession Create(UserToken userToken);
}
