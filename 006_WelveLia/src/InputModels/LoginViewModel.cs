/*
 * Carries a user name and password pair as plain strings.
 */
namespace WelveLia.InputModels;

public class LoginViewModel
{
    public string UserName { get; set; }
    public string Password { get; set; }
}
