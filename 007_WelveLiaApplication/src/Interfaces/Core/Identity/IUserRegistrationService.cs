/*
 * Declares password flows: forgot-password by email with the request scheme and host, reset from a
 * ResetPasswordDto, and set for a given user.
 */
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Application.Interfaces.Core.Identity;

public interface IUserRegistrationService
{
    Task ForgotPasswordAsync(string userEmail, string requestScheme, string hostValue, CancellationToken cancellationToken);
    Task ResetPasswordAsync(ResetPasswordDto model, CancellationToken cancellationToken);
    Task SetPasswordAsync(UserDto userDto, SetPasswordDto model, CancellationToken cancellationToken);
}
