/*
 * Rejects a user update unless email, display name, user name and role are all non-empty, and also
 * requires the email to pass the ASP.NET Core compatible format check.
 */
using FluentValidation;
using FluentValidation.Validators;
using WelveLia.InputModels;

namespace WelveLia.Infrastructure.Identity.UserCrud.Validators;

/// <summary>
/// Validator for <see cref="UserUpdateDto"/>.
/// </summary>
public class UserUpdateDtoValidator : AbstractValidator<UserUpdateDto>
{
    public UserUpdateDtoValidator()
    {
        RuleFor(p => p.Email)
            .NotEmpty()
            .EmailAddress(EmailValidationMode.AspNetCoreCompatible);

        RuleFor(p => p.DisplayName)
            .NotEmpty();

        RuleFor(p => p.UserName)
            .NotEmpty();
        
        RuleFor(p => p.Role)
            .NotEmpty();

    }
}
