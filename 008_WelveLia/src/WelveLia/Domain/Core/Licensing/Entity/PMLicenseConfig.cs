/*
 * Keyed row storing an optional license UID.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.Core.Licensing.Entity
{
    public class PSLicenseConfig
    {
        [Key]
        public int Id { get; set; }
        public string? LicenseUID { get; set; }
    }
}
