/*
 * Keyed row holding the application's current version string.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveLia.Domain.Core.Settings.Entity
{
    public sealed class AppVersion
    {
        [Key]

        public int Id { get; set; }
        
        public string CurrentVersion { get; set; }


    }
}
