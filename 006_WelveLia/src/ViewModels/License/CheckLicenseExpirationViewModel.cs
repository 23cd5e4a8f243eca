/*
 * Carries an optional expiration date, which stays null when none is assigned.
 */
#nullable disable warnings
using WelveLia.Shared.Models;

namespace WelveLia.ViewModels.License
{
    public class CheckLicenseExpirationViewModel
    {
        public DateTime? ExpirationDate { get; set; }
    }
}
