/*
 * Holds a user id, license type and blocked flag; UserId starts null despite its null!
 * initializer.
 */
#nullable disable warnings
using WelveLia.Shared.Models;

namespace WelveLia.ViewModels.License
{
    public class IsLicensedViewModel
    {
        public string UserId { get; set; } = null!;
        public string LicType { get; set; }
        public bool IsBlocked { get; set; }
    }
}
