/*
 * Describes a new user: a password with its confirmation, login and Active Directory options, and
 * profile fields passed on to UserUpdateDto.
 */
using System.Text.Json.Serialization;

namespace WelveLia.InputModels;

public record UserCreateDto(
    string Password,
    [property: JsonPropertyName("password_confirm")] string PasswordConfirm,
    bool ForceChangeOnLogin,
    bool UseActiveDirectoryAuthentication,
    string ActiveDirectoryUserSid,
    string ActiveDirectoryUserName,
    string DisplayName,
    string UserName,
    string Email,
    bool Inactive,
    string Role,
    int[] Groups
) : UserUpdateDto(
    DisplayName,
    UserName,
    Email,
    Inactive,
    Role,
    Groups),
    IPasswordDto;
