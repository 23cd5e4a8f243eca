/*
 * Checks asynchronously that an approver and its deputies exist as users, asking the users service
 * about each id. The approver rule passes when any deputy exists, or else when the approver itself
 * does. Each deputy is also checked on its own.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;

namespace WelveLia.Application.Validators.ProcessModeling;

public class ApprovalDtoValidator : AbstractValidator<ApproverDto>
{
    private readonly IUsersService _userService;

    public ApprovalDtoValidator(IStringLocalizer<ApprovalResource> localizer, IUsersService userService)
    {
        _userService = userService;

        // Example: with deputies [a, b] and only b stored, this rule passes at b, but the
        // per-deputy rule below still fails for a.
        RuleFor(a => a)
            .MustAsync(async (dto, cancellationToken) =>
            {
                if (dto.Deputies is { Count: > 0 })
                {
                    foreach (var deputyId in dto.Deputies)
                    {
                        if (await UserExists(deputyId, cancellationToken))
                            return true;
                    }
                }

                return await UserExists(dto.Id, cancellationToken);
            }).WithMessage(dto => localizer["ApproverDoesNotExist", dto.Id]);

        RuleForEach(a => a.Deputies)
            .MustAsync(UserExists)
            .WithMessage((dto, deputyId) => localizer["DeputyDoesNotExist", deputyId]);
    }

    /// <summary>
    /// Returns true when the service finds a user for the id's string form.
    /// </summary>
    private async Task<bool> UserExists(Guid userId, CancellationToken cancellationToken)
    {
        var user = await _userService.GetUserByIdAsync(userId.ToString());
        return user != null;
    }
}
