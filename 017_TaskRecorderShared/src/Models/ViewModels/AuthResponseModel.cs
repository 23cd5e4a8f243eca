/*
 * Authentication response carrying a token and a secret key.
 */
namespace TaskRecorder.Shared.Models.ViewModels;

public class AuthResponseModel
{
    public string Token { get; set; }

    public string SecretKey { get; set; }
}
