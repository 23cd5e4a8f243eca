using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Localization;

namespace WelveLia.Resources;

/// <summary>Identity errors in the request's language: the shared resource keyed by the error code, else the built-in text.</summary>
public class MultilanguageIdentityErrorDescriber(IStringLocalizer<SharedResource> localizer) : IdentityErrorDescriber
{
    private IdentityError Localize(IdentityError error, params object[] args)
    {
        var text = localizer[error.Code, args];
        return text.ResourceNotFound ? error : new IdentityError { Code = error.Code, Description = text };
    }

    public override IdentityError DefaultError() => Localize(base.DefaultError());
    public override IdentityError PasswordMismatch() => Localize(base.PasswordMismatch());
    public override IdentityError InvalidToken() => Localize(base.InvalidToken());
    public override IdentityError InvalidUserName(string? userName) => Localize(base.InvalidUserName(userName), userName ?? "");
    public override IdentityError InvalidEmail(string? email) => Localize(base.InvalidEmail(email), email ?? "");
    public override IdentityError DuplicateUserName(string userName) => Localize(base.DuplicateUserName(userName), userName);
    public override IdentityError DuplicateEmail(string email) => Localize(base.DuplicateEmail(email), email);
    public override IdentityError InvalidRoleName(string? role) => Localize(base.InvalidRoleName(role), role ?? "");
    public override IdentityError DuplicateRoleName(string role) => Localize(base.DuplicateRoleName(role), role);
    public override IdentityError UserAlreadyInRole(string role) => Localize(base.UserAlreadyInRole(role), role);
    public override IdentityError UserNotInRole(string role) => Localize(base.UserNotInRole(role), role);
    public override IdentityError PasswordTooShort(int length) => Localize(base.PasswordTooShort(length), length);
}
