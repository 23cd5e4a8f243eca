/*
 * Request bodies for email-based password flows, checked by data annotations: each needs a
 * well-formed email, and the reset and set variants also need a token and a password.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.Core.Identity;

public class ForgotPasswordDto
{
    [Required]
    [EmailAddress]
    public string Email { get; set; }
}

public class ResendConfirmationDto
{
    [Required]
    [EmailAddress]
    public string Email { get; set; }
}

public class ResetPasswordDto
{

    [Required]
    [EmailAddress]
    public string Email { get; set; }

    [Required]
    public string Token { get; set; }

    [Required]
    [JsonPropertyName("new_password")]
    public string NewPassword { get; set; }
}

public class SetPasswordDto
{
    [Required]
    [EmailAddress]
    public string Email { get; set; }

    [Required]
    public string Token { get; set; }


    [Required]
    public string Password { get; set; }

    [Required]
    [JsonPropertyName("password_confirm")]
    public string PasswordConfirm { get; set; }
}
