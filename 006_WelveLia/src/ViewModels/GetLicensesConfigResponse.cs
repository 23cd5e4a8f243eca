/*
 * Holds an identifier string and whether a first license upload is allowed, false by default.
 */
namespace WelveLia.ViewModels
{
    public class GetLicensesConfigResponse
    {
        public string Uid { get; set; } = null!;

        public bool AllowFirstLicenseUpload { get; set; } = false;
    }
}
