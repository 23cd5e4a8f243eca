/*
 * Names a license type, a list of user strings, and a product type number that defaults to zero.
 */
namespace WelveLia.ViewModels
{
    public class LicenseAllocationViewModel
    {
        public string LicenseType { get; set; } = null!;
		

        public List<string> Users { get; set; } = null!;

        public int ProductType { get; set; } = 0;
    }
}
