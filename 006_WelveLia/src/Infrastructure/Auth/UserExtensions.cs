using JetBrains.Annotations;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Shared.Operations;

namespace WelveLia.Infrastructure.Auth
{
    public static class UserExtensions
    {
        [MustUseReturnValue]
        public static IOperationResult CanAuthenticate(this ApplicationUser user)
        {
            ArgumentNullException.ThrowIfNull(user);

            if (user.LockoutEnd is not null
                && user.LockoutEnd > DateTime.UtcNow)
            {
                return OperationResult.Error(new Exception().OperationExceptionFactory(ExceptionKey.UserBlocked_BY_TIME_manual,
                    expiresDate: user.LockoutEnd.Value.UtcDateTime,
                    id: user.Id));
            }

            if (user.Inactive)
            {
                return OperationResult.Error(new Exception().OperationExceptionFactory(ExceptionKey.UserInactive,
                    id: user.Id,
                    key: user.UserName!));
            }

            return OperationResult.Success();
        }
    }
}
