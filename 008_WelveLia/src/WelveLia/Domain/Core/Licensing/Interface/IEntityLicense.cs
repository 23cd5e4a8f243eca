using QLicenseCore;

namespace WelveLia.Domain.Core.Licensing.Interface
{
    /// <summary>
    /// StartDate and EndDate are non-nullable, so a license that never sets them still holds
    /// DateTime.MinValue.
    /// </summary>
    public interface IEntityLicense
    {
        /// <summary>
        /// Includes PS, TM licenses
        /// </summary>
        public string Name { get; set; }

        public string LicenseFile { get; set; }

        /// <summary>
        /// Class of license file
        /// </summary>
        public string LicenseUID { get; set; }

        /// <summary>
        /// Works only on PM side
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Works only on PM side
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Class of license file
        /// </summary>
        public string LicenseHash { get; set; }

        /// <summary>
        /// Works only on PM side
        /// </summary>
        public PMLicenseTypes LicenseType { get; set; }
        public LicenseStatus LicenseStatus { get; set; }
    }
}
