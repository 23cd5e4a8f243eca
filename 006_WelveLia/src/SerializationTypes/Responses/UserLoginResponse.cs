namespace WelveLia.SerializationTypes.Responses;

/// <summary>Body of a successful login or refresh: the access token and whether the password must be changed first.</summary>
public class UserLoginResponse
{
    public string AccessToken { get; set; }
    public bool PasswordChangeRequired { get; set; }
}
