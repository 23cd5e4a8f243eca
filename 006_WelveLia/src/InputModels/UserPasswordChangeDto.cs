/*
 * Carries a password change: new password and confirmation, the current password, and a flag
 * forcing a change on login.
 */
using System.Text.Json.Serialization;

namespace WelveLia.InputModels;

public record UserPasswordChangeDto(
    string Password,
    [property: JsonPropertyName("password_confirm")] string PasswordConfirm,
    [property: JsonPropertyName("current_password")] string CurrentPassword,
    bool ForceChangeOnLogin
) : IPasswordDto;
