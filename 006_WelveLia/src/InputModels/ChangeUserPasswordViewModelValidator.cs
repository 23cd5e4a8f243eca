/*
 * Validates a password change request, requiring both the new password and its confirmation to be
 * non-empty.
 */
using FluentValidation;

namespace WelveLia.InputModels;

public sealed class ChangeUserPasswordViewModelValidator : AbstractValidator<UserPasswordChangeDto>
{
    public ChangeUserPasswordViewModelValidator()
    {
        RuleFor(x => x.Password).NotEmpty();
        RuleFor(x => x.PasswordConfirm).NotEmpty();
    }
}
