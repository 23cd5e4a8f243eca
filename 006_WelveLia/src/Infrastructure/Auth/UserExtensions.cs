/*
 * Decides whether a loaded user may sign in and returns an operation result, marked as a value the
 * caller must use, instead of throwing; a null user throws ArgumentNullException.
 */
using JetBrains.Annotations;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Extensions;
using WelveLia.Shared.Operations;
using WelveLia.Application.Exceptions.Concrete;

namespace WelveLia.Infrastructure.Auth
{
    public static class UserExtensions
    {
        [MustUseReturnValue]
        public static IOperationResult CanAuthenticate(this ApplicationUser user)
        {
            ArgumentNullException.ThrowIfNull(user);

            // An active lockout is checked first, so a user who is both locked out and inactive
            // gets the blocked error, which carries the lockout end in UTC.
            if (user.LockoutEnd is not null
                && user.LockoutEnd > DateTime.UtcNow)
            {
                return OperationResult.Error(new UserBlockedException(user.LockoutEnd.Value.UtcDateTime, user.Id.ToString()));
            }

            if (user.Inactive)
            {
                return OperationResult.Error(new UserInactiveException(user.UserName!, user.Id.ToString()));
            }

            return OperationResult.Success();
        }
    }
}
