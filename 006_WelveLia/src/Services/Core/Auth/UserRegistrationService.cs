using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Identity;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Notifications.Email.Interfaces;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Models.Email;
using WelveLia.Services.Core.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Core.Notification;

namespace WelveLia.Services.Core.Auth;

public class UserRegistrationService : IUserRegistrationService
{
    private IUsersService _usersService;
    private UserManager<ApplicationUser> _userManager;
    private PSDatabaseContext _db;
    private IMailService _mailService;
    private IStringLocalizer<SharedResource> _localizer;
    private ILogger<AuthService> _logger;
    private ISecurityAuditService _securityAuditService;

	public UserRegistrationService(
        IUsersService usersService,
		UserManager<ApplicationUser> userManager,
		PSDatabaseContext db,
        IMailService mailService,
        IDateTimeProvider timeProvider,
        IStringLocalizer<SharedResource> localizer,
        ILogger<AuthService> logger,
        ISecurityAuditService securityAuditService)
	{
        _usersService = usersService;
        _userManager = userManager;
        _db = db;
        _mailService = mailService;
        _localizer = localizer;
        _logger = logger;
        _securityAuditService = securityAuditService;
	}

    /// <summary>
    /// Initiates the password recovery process by generating a reset token and sending it to the user's email.
    /// Validates that the user exists and has a confirmed email address before sending the reset link.
    /// </summary>
    /// <param name="userEmail">The email address of the user requesting password reset.</param>
    /// <param name="requestScheme">The URL scheme (http/https) for the reset link.</param>
    /// <param name="hostValue">The host value for the reset link.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
    /// <returns>A task representing the asynchronous password reset initiation operation.</returns>
    public async Task ForgotPasswordAsync(string userEmail, string requestScheme, string hostValue, CancellationToken cancellationToken)
    {
        var user = await _userManager.FindByEmailAsync(userEmail);
        if (user is null)
        {
            _logger.LogWarning("Попытка сброса пароля для несуществующего email: {Email}", userEmail);
            return;
        }

        if (!await _userManager.IsEmailConfirmedAsync(user))
        {
            _logger.LogWarning("Попытка сброса пароля для неподтвержденного email: {Email}", userEmail);
            return;
        }

        var token = await _userManager.GeneratePasswordResetTokenAsync(user);
        var encodedToken = System.Net.WebUtility.UrlEncode(token);
        var encodedEmail = System.Net.WebUtility.UrlEncode(userEmail);
        var resetLink = $"{requestScheme}://{hostValue}/password-reset?email={encodedEmail}&token={encodedToken}";

        var resetSubject = _localizer["PasswordResetSubject"].ToString();
        var messageTemplate = _localizer["PasswordResetBody"].ToString();
        var buttonText = _localizer["PasswordResetButton"].ToString();
        var footerText = _localizer["PasswordResetFooter"].ToString();

        var htmlMessage = await MailHtmlMessageBuilder.PasswordReset.Build(resetLink, resetSubject,
                messageTemplate, buttonText, footerText);

        var mailMessage = new MailHtmlMessage(
                resetSubject,
                htmlMessage,
                [new MailCorrespondent(user.DisplayName, user.Email!)]);

        await _mailService.TrySendMailAsync(mailMessage, cancellationToken);

        _logger.LogInformation("Password reset email sent to: {Email}", userEmail);
    }

    /// <summary>
    /// Initiates the password reset process for a user.
    /// </summary>
    /// <param name="model">
    /// An instance of <see cref="ResetPasswordDto"/> containing the email, token, and new password for the reset.
    /// </param>
    /// <param name="cancellationToken">A token to signal the operation should be canceled.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task ResetPasswordAsync(ResetPasswordDto model, CancellationToken cancellationToken)
    {
        var user = await _userManager.FindByEmailAsync(model.Email);
        if (user is null)
        {
            _logger.LogWarning("Password reset attempt for a non-existent email: {Email}", model.Email);
            throw new InvalidOperationException(_localizer["UserNotFound"].ToString());
        }
		
		var passwordValidationResult = await _usersService.ValidatePassword(model.NewPassword, cancellationToken);
        
        if (!passwordValidationResult.Key)
        {
            var errors = string.Join(" ", passwordValidationResult.Value);
                
            await _securityAuditService.LogInfo(new SecurityLogArguments<SecurityLoggableAction>
            {
                Action = SecurityLoggableAction.UserChangedPassword,
                ActionResult = AuditOperationResult.Failed,
                Resource = "User",
                Payload = new { user.UserName },
                Message = errors,
            }, cancellationToken);

            throw new InvalidOperationException(errors);
        }

        var result = await _userManager.ResetPasswordAsync(user, model.Token, model.NewPassword);
        if (!result.Succeeded)
        {
            var errorMessages = string.Join("; ", result.Errors.Select(e => e.Description));
            _logger.LogWarning("Password reset failed for {Email}: {Errors}", model.Email, errorMessages);
            throw new InvalidOperationException(_localizer["PasswordResetFailed"].ToString());
        }

        _logger.LogInformation("Password successfully reset for user {Email}", model.Email);
    }

    /// <summary>
    /// Sets a local password for an existing user account that signs in through an external provider.
    /// The email address is confirmed with the provided token before the password is added.
    /// </summary>
    /// <param name="userDto">The DTO containing user information.</param>
    /// <param name="model">The model containing the email, password, password confirmation and confirmation token.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task SetPasswordAsync(UserDto userDto, SetPasswordDto model, 
        CancellationToken cancellationToken)
    {
        var user = await _userManager.FindByEmailAsync(model.Email);
        if (user is null)
        {
            _logger.LogWarning("Попытка привязки email к существующей учетной записи: {Email}", 
                model.Email);
            return;
        }

        if (model.Password != model.PasswordConfirm)
        {
                        throw new ArgumentException(_localizer["ConfirmPasswordErrorMessage"].ToString());
        }
        var keycloakLogin = await _db.UserLogins.AnyAsync(x => x.UserId == user.Id, cancellationToken);

        if (!keycloakLogin)
        {
            throw new NotFoundException(_localizer["ProvidersIsNotFound"].ToString());
        }

        var hasLocalPassword = await _userManager.HasPasswordAsync(user);
        if (hasLocalPassword)
        {
            if (!await _userManager.IsEmailConfirmedAsync(user))
            {
                _logger.LogWarning("У пользователя {Email} установлен пароль, но email не подтверждён. Удаление пароля.", user.Email);
                var removeResult = await _userManager.RemovePasswordAsync(user);
                if (!removeResult.Succeeded)
                    throw new InvalidOperationException(
                        "Не удалось удалить пароль у пользователя с неподтверждённой почтой.");
            }
            else
            {
                throw new InvalidOperationException(_localizer["PasswordAlreadyExists"].ToString());
            }
        }

        // Confirm email using the provided token
        var confirmResult = await _userManager.ConfirmEmailAsync(user, model.Token);
        if (!confirmResult.Succeeded)
            throw new InvalidOperationException("Email confirmation failed");

        var result = await _userManager.AddPasswordAsync(user, model.Password);
        if (!result.Succeeded)
        {
            var errors = string.Join("; ", result.Errors.Select(e => e.Description));
            _logger.LogWarning("Password set failed for {Email}: {Errors}", user.Email, errors);
            throw new InvalidOperationException(_localizer["PasswordSetFailed"].ToString());
        }

        _logger.LogInformation("Пароль успешно установлен для пользователя {Email}", user.Email);
	}
}
