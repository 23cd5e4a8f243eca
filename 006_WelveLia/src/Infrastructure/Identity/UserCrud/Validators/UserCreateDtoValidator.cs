/*
 * Validates a new-user DTO by running both the password validator and the update validator against
 * the same object, so creation must satisfy every rule of each.
 */
using FluentValidation;
using WelveLia.InputModels;

namespace WelveLia.Infrastructure.Identity.UserCrud.Validators;

public class UserCreateDtoValidator : AbstractValidator<UserCreateDto>
{
    public UserCreateDtoValidator(IValidator<IPasswordDto> passwordDtoValidator, 
        IValidator<UserUpdateDto> updateDtoValidator)
    {
        RuleFor(p => p)
            .SetValidator(passwordDtoValidator);
        
        RuleFor(p => p)
            .SetValidator(updateDtoValidator);
    }
}
