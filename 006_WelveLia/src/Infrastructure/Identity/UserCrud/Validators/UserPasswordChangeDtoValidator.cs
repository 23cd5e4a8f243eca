/*
 * Validates a password change using only the shared password rules applied to the whole DTO.
 */
using FluentValidation;
using WelveLia.InputModels;

namespace WelveLia.Infrastructure.Identity.UserCrud.Validators;

public class UserPasswordChangeDtoValidator : AbstractValidator<UserPasswordChangeDto>
{
    public UserPasswordChangeDtoValidator(IValidator<IPasswordDto> passwordDtoValidator)
    {
        RuleFor(p => p)
            .SetValidator(passwordDtoValidator);
    }
}
