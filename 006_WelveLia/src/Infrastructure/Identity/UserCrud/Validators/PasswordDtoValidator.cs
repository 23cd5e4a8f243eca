/*
 * Validates any object exposing Password and PasswordConfirm: the password must be non-empty and
 * pass the user service's password check, whose messages are joined into one failure, and the
 * confirmation must be non-empty and equal the password.
 */
using FluentValidation;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.InputModels;

namespace WelveLia.Infrastructure.Identity.UserCrud.Validators;

public class PasswordDtoValidator : AbstractValidator<IPasswordDto>
{
    public PasswordDtoValidator(IUsersService usersService)
    {
        RuleFor(p => p.Password)
            .NotEmpty()
            .Custom((password, context) =>
            {
                // Custom runs synchronously, so the async check is blocked on here; Key is the
                // pass flag and Value the messages.
                var validatePasswordResult = usersService.ValidatePassword(password).GetAwaiter().GetResult();
                if (!validatePasswordResult.Key)
                {
                    context.AddFailure(string.Join(", ", validatePasswordResult.Value));
                }
            });

        RuleFor(p => p.PasswordConfirm)
            .NotEmpty()
            .Equal(p => p.Password)
            .WithMessage("Passwords do not match");
    }
}
