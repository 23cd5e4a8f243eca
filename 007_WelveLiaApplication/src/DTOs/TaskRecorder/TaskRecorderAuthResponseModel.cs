/*
 * Returns a token, plus a secret key that stays null unless one is passed.
 */
namespace WelveLia.Application.DTOs.TaskRecorder;

public class TaskRecorderAuthResponseModel(string token, string secretKey = null)
{
    public string Token { get; set; } = token;

    public string SecretKey { get; set; } = secretKey;
}
