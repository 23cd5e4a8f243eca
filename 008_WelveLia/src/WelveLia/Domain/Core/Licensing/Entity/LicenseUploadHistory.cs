/*
 * Plain record of one license upload: the license and product, its type as text, and the upload
 * and expiry times.
 */
using WelveLia.Domain.Core.Licensing.Enums;

namespace WelveLia.Domain.Core.Licensing.Entity
{
    public class LicenseUploadHistory
    {
        public int LicenseId { get; set; }
        public ProductType ProductType { get; set; }
        public string LicenseType { get; set; }
        public DateTime UploadDate { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
