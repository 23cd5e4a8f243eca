/*
 * Password input with an optional, nullable confirmation value.
 */
namespace WelveLia.InputModels;

public interface IPasswordDto
{
    public string Password { get; }

    public string? PasswordConfirm { get; }
}
