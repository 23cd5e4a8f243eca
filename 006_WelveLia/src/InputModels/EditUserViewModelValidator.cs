/*
 * Validates user edits: the user name must be non-empty, and the email must be non-empty and
 * well-formed.
 */
using FluentValidation;

namespace WelveLia.InputModels;

public sealed class EditUserViewModelValidator : AbstractValidator<UserUpdateDto>
{
    public EditUserViewModelValidator()
    {
        RuleFor(x => x.UserName).NotEmpty().MinimumLength(1);
        RuleFor(x => x.Email).NotEmpty().EmailAddress();
    }
}
