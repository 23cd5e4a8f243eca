/*
 * Declares an empty class with no members.
 */
namespace WelveLia.ViewModels;

public class LicenseDetailsViewModel
{
    
}
