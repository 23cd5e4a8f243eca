namespace WelveLia.ViewModels.User;

/// <summary>A user with the licence issued to them (licence details list).</summary>
public class UserWithLicenseViewModel
{
}
